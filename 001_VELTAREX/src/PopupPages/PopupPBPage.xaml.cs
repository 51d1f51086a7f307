/*
 * Shows a popup whose title, message and two button captions come from the constructor; outside
 * taps and the back button don't close it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupPBPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        private string popupText;
        private string popupTitle;
        public PopupPBPage(string popupText, string popupTitle, string acceptText, string cancelText)
        {
            InitializeComponent();
            ppTitle.Text = popupTitle;
            ppText.Text = popupText;
            SaveButton.Text = acceptText;
            CancelButton.Text = cancelText;
            this.CloseWhenBackgroundIsClicked = false;
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the page stays open.
            return true;
        }
    }
}
