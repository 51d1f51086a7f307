// Stands in for Rg.Plugins.Popup's PopupPage (namespace Rg.Plugins.Popup.Pages): a page shown over the current
// page; PopupNavigation pushes and pops it.
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        // Whether a tap outside the content closes the popup (the text screen has no background to tap).
        public bool CloseWhenBackgroundIsClicked { get; set; } = true;

        // Whether the popup animates in and out (the text screen does not animate).
        public bool IsAnimationEnabled { get; set; } = true;

        // Hardware back on a popup closes it; a popup that overrides this and returns true stays open.
        protected override bool OnBackButtonPressed()
        {
            PopupNavigation.Instance.RemovePageAsync(this);
            return true;
        }
    }
}
