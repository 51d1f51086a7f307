/*
 * Resets the file detail text and the file type selection each time a MesureDetailsLoaded message
 * of type ViewsLoadedMessages arrives.
 */
using VELTAREX.Messages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FichiersMesuresView : ContentView
    {
        public FichiersMesuresView()
        {
            InitializeComponent();
            // The subscription is made after InitializeComponent, so the named controls exist
            // before any message can reach the handler.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "MesureDetailsLoaded", (m) =>
           {
               this.InitDetailsView();
           });
        }

        private void InitDetailsView()
        {
            detailFichier.Text = string.Empty;
            typeFichier.SelectedItem = string.Empty;
        }
    }
}
