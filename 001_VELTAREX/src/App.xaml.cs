using VELTAREX.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            // NavigationService pushes on MainPage.Navigation, so the root must be a
            // NavigationPage holding the login page.
            MainPage = new NavigationPage(new LoginView());
        }
    }
}
