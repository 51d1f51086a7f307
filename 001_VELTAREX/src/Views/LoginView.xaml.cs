using VELTAREX.Messages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginView : ContentPage
    {
        public LoginView()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Starts LoginViewModel: a stored user goes straight to the home page.
            MessagingCenter.Send(new ViewsLoadedMessages(), "LoginViewLoaded");
        }
    }
}
