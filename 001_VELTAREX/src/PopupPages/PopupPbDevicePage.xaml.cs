using System.Collections;
using System.Windows.Input;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.PopupPages
{
    /// <summary>
    /// Lists the PBs added on the device (ID_PB); a tapped row runs RemovePBCommand of the view
    /// model that opens it, with that PB.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupPbDevicePage : PopupPage
    {
        public PopupPbDevicePage(string popupText, IEnumerable pbs, ICommand onClose)
        {
            InitializeComponent();
            ppText.Text = popupText;
            BindableLayout.SetItemsSource(pbList, pbs);
            CloseButton.Command = onClose;
            this.CloseWhenBackgroundIsClicked = false;
        }

        protected override bool OnBackButtonPressed()
        {
            return true;
        }
    }
}
