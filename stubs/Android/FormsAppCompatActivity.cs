// Stands in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity: starts the app and makes its pages appear as a phone does.
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// This derives from Activity, not from AppCompatActivity as the library's class does.
    /// </summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private readonly HashSet<NavigationPage> _hooked = new HashSet<NavigationPage>();
        private Application _application;

        /// <summary>
        /// Nothing is rendered, so Appearing and Disappearing are raised here by hand from the
        /// application's and the navigation pages' events, whereas the library gets them from its
        /// page renderers.
        /// </summary>
        protected void LoadApplication(Application application)
        {
            MainThread.Invoke(() =>
            {
                _application = application;
                Application.Current = application;
                application.ModalPushed += (s, e) =>
                {
                    Below(e.Modal)?.SendDisappearing();
                    Appear(e.Modal);
                };
                application.ModalPopped += (s, e) =>
                {
                    e.Modal.SendDisappearing();
                    Appear(Top());
                };
                application.PropertyChanging += (s, e) =>
                {
                    if (e.PropertyName == nameof(Application.MainPage))
                        application.MainPage?.SendDisappearing();
                };
                application.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(Application.MainPage))
                        Appear(Top());
                };
                application.SendStart();
                Appear(Top());
                return true;
            });
        }

        /// <summary>The top modal page, else the main page.</summary>
        private Page Top() => _application.NavigationProxy.ModalStack.LastOrDefault() ?? _application.MainPage;

        private Page Below(Page modal)
        {
            var modals = _application.NavigationProxy.ModalStack.ToList();
            var index = modals.IndexOf(modal);
            return index > 0 ? modals[index - 1] : _application.MainPage;
        }

        /// <summary>Appearing for the page (a NavigationPage passes it to its current page); its pushes and pops are followed.</summary>
        private void Appear(Page page)
        {
            if (page is NavigationPage navigationPage && _hooked.Add(navigationPage))
            {
                navigationPage.Pushed += (s, e) =>
                {
                    var stack = navigationPage.Navigation.NavigationStack;
                    if (stack.Count > 1)
                        stack[stack.Count - 2].SendDisappearing();
                    e.Page.SendAppearing();
                };
                navigationPage.Popped += (s, e) =>
                {
                    e.Page.SendDisappearing();
                    navigationPage.CurrentPage?.SendAppearing();
                };
                navigationPage.PoppedToRoot += (s, e) =>
                {
                    (e as PoppedToRootEventArgs)?.PoppedPages.LastOrDefault()?.SendDisappearing();
                    navigationPage.CurrentPage?.SendAppearing();
                };
            }
            page?.SendAppearing();
        }
    }

    public class ElementChangedEventArgs<TElement> : System.EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    /// <summary>Renders nothing here: there is no screen to draw on.</summary>
    public class BoxRenderer
    {
        public BoxRenderer(global::Android.Content.Context context)
        {
            Context = context;
        }

        public global::Android.Content.Context Context { get; }

        /// <summary>
        /// This is never set here and stays null; in the library the platform assigns it and calls
        /// OnElementChanged, OnSizeChanged and Draw.
        /// </summary>
        public BoxView Element { get; private set; }

        protected virtual void OnElementChanged(ElementChangedEventArgs<BoxView> e)
        {
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        public virtual void Draw(global::Android.Graphics.Canvas canvas)
        {
        }
    }
}
