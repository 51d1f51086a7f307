/*
 * Code-behind for a XAML page that, on each appearance, sends a ViewsLoadedMessages through
 * MessagingCenter under MessagesNames.ActionPlaningSelectedViewLoaded.
 */
using VELTAREX.Messages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActionPlaningSelected : ContentPage
    {
        public ActionPlaningSelected()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            MessagingCenter.Send(new ViewsLoadedMessages(), MessagesNames.ActionPlaningSelectedViewLoaded);
        }
    }
}
