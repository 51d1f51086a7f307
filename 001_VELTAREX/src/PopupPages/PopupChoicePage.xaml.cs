using System.Windows.Input;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

namespace VELTAREX.PopupPages
{
    /// <summary>
    /// Lists the choices of the view model that opens it (ListChoices); its confirm button takes
    /// the view model's color and isEnabledBtn.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupChoicePage : PopupPage
    {
        public PopupChoicePage(string popupText, string popupTitle, string acceptText, ICommand onAccept)
        {
            InitializeComponent();
            ppTitle.Text = popupTitle;
            ppText.Text = popupText;
            ConfirmButton.Text = acceptText;
            ConfirmButton.Command = onAccept;
            this.CloseWhenBackgroundIsClicked = false;
        }

        protected override bool OnBackButtonPressed()
        {
            // A choice has to be made.
            return true;
        }
    }
}
