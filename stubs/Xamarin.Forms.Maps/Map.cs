// Stands in for Xamarin.Forms.Maps' Map: the map view. It shows one button per pin (the pin's label), made from
// ItemTemplate for each item of ItemsSource; tapping a button is tapping that pin's marker, which raises
// Pin.Clicked.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Xamarin.Forms.Maps
{
    public class Map : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource),
            typeof(IEnumerable), typeof(Map), null, propertyChanged: OnItemsSourceChanged);

        DataTemplate _itemTemplate;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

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
            VisibleRegion = mapSpan;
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
            var markers = new StackLayout();
            foreach (var pin in Pins)
            {
                var marker = new Button();
                marker.SetBinding(Button.TextProperty, new Binding(nameof(Pin.Label), source: pin));
                marker.Clicked += (sender, e) => pin.SendMarkerClick();
                markers.Children.Add(marker);
            }
            Content = markers;
        }
    }
}
