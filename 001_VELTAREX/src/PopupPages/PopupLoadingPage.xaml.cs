/*
 * Shows a popup page with caller-supplied text, which a background tap can close but the back
 * button cannot.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupLoadingPage : PopupPage
    {
        public PopupLoadingPage(string popupText)
        {
            InitializeComponent();

            // This runs after InitializeComponent, which creates ppLoadingText from the XAML.
            ppLoadingText.Text = popupText;

            CloseWhenBackgroundIsClicked = true;
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the popup stays open.
            return true;
        }
    }
}
