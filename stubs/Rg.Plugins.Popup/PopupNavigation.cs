// Stands in for Rg.Plugins.Popup's PopupNavigation (namespace Rg.Plugins.Popup.Services): the stack of popups
// shown over the app. Push makes the popup appear, pop makes it disappear, always on the main thread.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }

        Task PushAsync(PopupPage page, bool animate = true);

        Task PopAsync(bool animate = true);

        Task PopAllAsync(bool animate = true);

        Task RemovePageAsync(PopupPage page, bool animate = true);
    }

    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupNavigationImpl();
    }

    class PopupNavigationImpl : IPopupNavigation
    {
        readonly List<PopupPage> _popupStack = new List<PopupPage>();

        // A copy, so that callers may pop while they walk it.
        public IReadOnlyList<PopupPage> PopupStack
        {
            get { return _popupStack.ToArray(); }
        }

        /// <summary>
        /// The animate flag is ignored and the page appears at once. A page already on the stack is
        /// added again here, while Rg.Plugins.Popup throws InvalidOperationException on a repeat
        /// push.
        /// </summary>
        public Task PushAsync(PopupPage page, bool animate = true)
        {
            return OnMainThread(() =>
            {
                _popupStack.Add(page);
                page.SendAppearing();
            });
        }

        public Task PopAsync(bool animate = true)
        {
            return OnMainThread(() => Remove(Top()));
        }

        public Task PopAllAsync(bool animate = true)
        {
            return OnMainThread(() =>
            {
                Top();
                while (_popupStack.Count > 0)
                {
                    Remove(Top());
                }
            });
        }

        public Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            return OnMainThread(() =>
            {
                if (!_popupStack.Contains(page))
                {
                    throw new InvalidOperationException("The page has not been pushed yet or has been removed already");
                }
                Remove(page);
            });
        }

        PopupPage Top()
        {
            if (_popupStack.Count == 0)
            {
                throw new IndexOutOfRangeException("There is not page in PopupStack");
            }
            return _popupStack[_popupStack.Count - 1];
        }

        void Remove(PopupPage page)
        {
            _popupStack.Remove(page);
            page.SendDisappearing();
        }

        static async Task OnMainThread(Action work)
        {
            if (Device.IsInvokeRequired)
            {
                await Device.InvokeOnMainThreadAsync(work);
            }
            else
            {
                work();
            }
        }
    }
}
