// Stands in for Telerik UI for Xamarin's RadTabView family (Telerik.XamarinForms.Primitives): a
// StackLayout holding the header strip (the TabViewHeader whose content is a row of the tabs'
// TabViewHeaderItems; a tap on one selects its tab) and a ContentView showing the selected tab's
// Content. The first tab is selected unless another is; selection updates the header items' IsSelected.
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Primitives
{
    public class RadTabView : ContentView
    {
        private readonly StackLayout strip = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0 };
        private readonly ContentView host = new ContentView();
        private readonly StackLayout root = new StackLayout { Spacing = 0 };
        private TabViewHeader header;

        public RadTabView()
        {
            root.Children.Add(host);
            Content = root;
            Header = new TabViewHeader();
            Items = new ObservableCollection<TabViewItem>();
            Items.CollectionChanged += (s, e) => Rebuild();
        }

        public ObservableCollection<TabViewItem> Items { get; }

        public TabViewHeader Header
        {
            get { return header; }
            set
            {
                if (header != null)
                {
                    header.Content = null;
                    root.Children.Remove(header);
                }
                header = value;
                header.Content = strip;
                root.Children.Insert(0, header);
            }
        }

        private void Rebuild()
        {
            strip.Children.Clear();
            foreach (var item in Items)
            {
                item.TabView = this;
                if (item.Header != null)
                    strip.Children.Add(item.Header);
            }
            var selected = Items.FirstOrDefault(i => i.IsSelected) ?? Items.FirstOrDefault();
            if (selected != null)
                Select(selected);
        }

        internal void Select(TabViewItem selected)
        {
            foreach (var item in Items.Where(i => i != selected))
                item.IsSelected = false;
            host.Content = selected.Content;
            selected.IsSelected = true;
        }
    }

    public class TabViewHeader : ContentView
    {
    }

    public class TabViewItem : Element
    {
        public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected),
            typeof(bool), typeof(TabViewItem), false, propertyChanged: OnIsSelectedChanged);

        private TabViewHeaderItem header;

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public TabViewHeaderItem Header
        {
            get { return header; }
            set
            {
                header = value;
                header.Item = this;
                header.IsSelected = IsSelected;
            }
        }

        public View Content { get; set; }

        internal RadTabView TabView { get; set; }

        private static void OnIsSelectedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var item = (TabViewItem)bindable;
            if ((bool)newValue)
                item.TabView?.Select(item);
            if (item.Header != null)
                item.Header.IsSelected = (bool)newValue;
        }
    }

    /// <summary>
    /// A tab's header view; a tap selects its tab.
    /// </summary>
    public class TabViewHeaderItem : ContentView
    {
        public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected),
            typeof(bool), typeof(TabViewHeaderItem), false);

        public TabViewHeaderItem()
        {
            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    if (Item != null)
                        Item.IsSelected = true;
                })
            });
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        internal TabViewItem Item { get; set; }
    }
}
