/*
 * Map page that talks to the app only through MessagingCenter: it announces MapViewLoaded on
 * appearing, recenters when a MapDataLoaded message arrives, and forwards tapped pins as
 * PinClicked.
 */
using VELTAREX.Messages;
using System;

using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace VELTAREX.Views
{
	public partial class ActionMapsView : ContentPage
	{
		public ActionMapsView()
		{
			InitializeComponent ();

            // Subscribing in the constructor means the handler exists before OnAppearing sends
            // MapViewLoaded.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, MessagesNames.MapDataLoaded, (m) =>
            {
                SetMapView(m.Data);
            });
		}

        void SetMapView(object data)
        {
            // Any data that is not a Position is ignored.
            if (data is Position)
            {
                map.MoveToRegion(MapSpan.FromCenterAndRadius(
                        (Position)data, Distance.FromKilometers(100)));
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            MessagingCenter.Send(new ViewsLoadedMessages(), MessagesNames.MapViewLoaded);
        }

        void Pin_Clicked(object sender, EventArgs e)
        {
            // If sender is not a Pin, the message carries null.
            Pin pin = sender as Pin;
            MessagingCenter.Send(new ViewsLoadedMessages() { Data = pin }, MessagesNames.PinClicked);
        }

    }
}
