using System.Windows.Input;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

namespace VELTAREX.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupConfirmPage : PopupPage
    {
        public PopupConfirmPage(string popupText, string popupTitle, string acceptText, string cancelText, ICommand onAccept, ICommand onCancel)
        {
            InitializeComponent();
            ppTitle.Text = popupTitle;
            ppText.Text = popupText;
            AcceptButton.Text = acceptText;
            AcceptButton.Command = onAccept;
            CancelButton.Text = cancelText;
            CancelButton.Command = onCancel;
            // Only the two buttons close the popup.
            this.CloseWhenBackgroundIsClicked = false;
        }

        protected override bool OnBackButtonPressed()
        {
            return true;
        }
    }
}
