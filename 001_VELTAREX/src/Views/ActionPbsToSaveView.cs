/*
 * Builds a XAML content page and, once built, broadcasts a ViewsLoadedMessages under the
 * "PbsToSaveViewLoaded" key through MessagingCenter.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using VELTAREX.Messages;
using VELTAREX.Models;
using VELTAREX.ViewModels;

namespace VELTAREX.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ActionPbsToSaveView : ContentPage
	{
		public ActionPbsToSaveView()
		{
			InitializeComponent();
            // Sent after InitializeComponent, so any subscriber reacts only once the page's
            // controls exist.
            MessagingCenter.Send(new ViewsLoadedMessages(), "PbsToSaveViewLoaded");
        }

    }
}
