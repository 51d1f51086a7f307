/*
 * Builds a Xamarin.Forms page without a navigation bar that broadcasts a load message once
 * constructed and blocks hardware back navigation.
 */
using VELTAREX.Messages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActionsListView : ContentPage
    {
        public ActionsListView()
        {
            InitializeComponent();
          NavigationPage.SetHasNavigationBar(this,false);
            // Sent from the constructor, so subscribers hear it when the page is created, before
            // it appears.
            MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListViewLoaded");
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press handled, so the page is never popped.
            return true;
        }
    }
}
