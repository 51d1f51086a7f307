using VELTAREX.Messages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeView : ContentPage
    {
        public HomeView()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // HomeViewModel recounts the tasks and the items to synchronise on each appearance.
            MessagingCenter.Send(new ViewsLoadedMessages(), "HomeViewLoaded");
        }
    }
}
