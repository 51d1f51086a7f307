/*
 * Page that marks its Escalade element selected whenever an "EscaladeDetailLoaded" message
 * arrives, and keeps the hardware back button from leaving.
 */
using System;
using VELTAREX.Messages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActionSavedView : ContentPage
    {
        public ActionSavedView()
        {
            InitializeComponent();
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "EscaladeDetailLoaded", m =>
            {
                InitSavedView(m.Data);
            });
        }

        void InitSavedView(object data)
        {
            // The data argument is ignored, so every message payload gives the same result.
            Escalade.IsSelected = true;
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press handled, so the page is not popped.
            return true;
        }
    }
}
