/*
 * Clears this Xamarin.Forms view's comment text and type picker whenever MessagingCenter delivers
 * a CommentDetailsLoaded message from ViewsLoadedMessages.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using VELTAREX.Messages;

namespace VELTAREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommentView : ContentView
    {
        public CommentView()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent, so the named controls exist before any message
            // can reach the handler.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "CommentDetailsLoaded", m =>
             {
                 InitDetailsView();
             });
        }

        private void InitDetailsView()
        {
            detailCommentaire.Text = string.Empty;
            typeCommentaire.SelectedItem = string.Empty;
        }
    }
}
