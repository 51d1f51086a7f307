// Stands in for Xamarin.Forms.Maps' Map: the map view. It shows the region it was moved to (centre and radius),
// then one button per pin (the pin's label), made from ItemTemplate for each item of ItemsSource; tapping a
// button is tapping that pin's marker, which raises Pin.Clicked.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;

namespace Xamarin.Forms.Maps
{
    public class Map : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource),
            typeof(IEnumerable), typeof(Map), null, propertyChanged: OnItemsSourceChanged);

        DataTemplate _itemTemplate;
        readonly Label _region = new Label { IsVisible = false };
        readonly StackLayout _markers = new StackLayout();

        public Map()
        {
            Content = new StackLayout { Children = { _region, _markers } };
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// A plain property, unlike Xamarin.Forms.Maps, where ItemTemplate is a bindable property.
        /// A binding set on it here does nothing.
        /// </summary>
        public DataTemplate ItemTemplate
        {
            get { return _itemTemplate; }
            set
            {
                _itemTemplate = value;
                ShowPins();
            }
        }

        public bool IsShowingUser { get; set; }

        public IList<Pin> Pins { get; } = new List<Pin>();

        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan)
        {
            // This is set at once. In Xamarin.Forms.Maps, VisibleRegion changes only after the
            // platform map has moved.
            VisibleRegion = mapSpan;
            _region.Text = string.Format(CultureInfo.InvariantCulture, "Centre {0:0.0000}, {1:0.0000} ({2:0.#} km)",
                mapSpan.Center.Latitude, mapSpan.Center.Longitude, mapSpan.Radius.Meters / 1000);
            _region.IsVisible = true;
        }

        static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var map = (Map)bindable;
            if (oldValue is INotifyCollectionChanged oldItems)
            {
                oldItems.CollectionChanged -= map.OnItemsChanged;
            }
            if (newValue is INotifyCollectionChanged newItems)
            {
                newItems.CollectionChanged += map.OnItemsChanged;
            }
            map.ShowPins();
        }

        void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ShowPins();
        }

        void ShowPins()
        {
            Pins.Clear();
            if (ItemsSource != null && ItemTemplate != null)
            {
                foreach (var item in ItemsSource)
                {
                    var pin = (Pin)ItemTemplate.CreateContent();
                    pin.BindingContext = item;
                    Pins.Add(pin);
                }
            }
            _markers.Children.Clear();
            foreach (var pin in Pins)
            {
                var marker = new Button();
                marker.SetBinding(Button.TextProperty, new Binding(nameof(Pin.Label), source: pin));
                marker.Clicked += (sender, e) => pin.SendMarkerClick();
                _markers.Children.Add(marker);
            }
        }
    }
}
