/*
 * Shows a popup with a caller-supplied title and message; tapping the background or pressing the
 * back button does not close it, and it opens without animation.
 */
using Telerik.XamarinForms.Primitives;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Internals;
namespace VELTAREX.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupOkPage :PopupPage
    {
        public PopupOkPage(string popupText,string popupTitle)
		{
			
			// Must run first, because it creates ppText and ppTitle from the XAML, and they are
			// null until then.
			InitializeComponent();
            ppText.Text= popupText;
            ppTitle.Text = popupTitle;

            this.CloseWhenBackgroundIsClicked = false;

            IsAnimationEnabled = false;
        }

       

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the popup stays open.
            return true;


        }
    }
}
