/*
 * Clears the view's detail text and type selection whenever a ViewsLoadedMessages with the
 * "EscaladeViewLoaded" message name is sent, so the view resets each time that message arrives.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VELTAREX.Messages;

namespace VELTAREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EscaladeView : ContentView
    {
        public EscaladeView()
        {
            InitializeComponent();            

            // Subscribing after InitializeComponent ensures detailEscalade and typeEscalade exist
            // when the callback runs.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "EscaladeViewLoaded", (m) =>
            {
                InitDetailsView();
            });

        }

        /// <summary>
        /// Init View with empty comment and no selected escalade type
        /// </summary>
        private void InitDetailsView()
        {
            detailEscalade.Text = string.Empty;
            typeEscalade.SelectedItem = string.Empty;
        }
    }
}
