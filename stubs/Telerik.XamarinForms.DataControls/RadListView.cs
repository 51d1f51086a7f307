// Stands in for Telerik UI for Xamarin's RadListView: a grouped list made of ordinary Xamarin.Forms views.
// Each shown item is its ItemTemplate's view (BindingContext = the item), each group header its
// GroupHeaderTemplate's view (BindingContext = the group; a tap expands or collapses the group), all
// children of one StackLayout, so they are in the visual tree. It regroups when the group descriptors,
// the source or the source's items change; NativeControlLoaded is raised once it has been attached.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using Telerik.XamarinForms.Common;
using Telerik.XamarinForms.Common.Data;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataControls
{
    public class RadListView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource),
            typeof(IEnumerable), typeof(RadListView), null, propertyChanged: OnItemsSourceChanged);

        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate),
            typeof(DataTemplate), typeof(RadListView), null, propertyChanged: OnTemplateChanged);

        public static readonly BindableProperty GroupHeaderTemplateProperty = BindableProperty.Create(nameof(GroupHeaderTemplate),
            typeof(DataTemplate), typeof(RadListView), null, propertyChanged: OnTemplateChanged);

        private readonly StackLayout rows = new StackLayout { Spacing = 0 };
        private readonly List<Grid> cellGrids = new List<Grid>();
        private readonly ListViewDataView dataView;
        private ConditionalWeakTable<object, View> views = new ConditionalWeakTable<object, View>();
        private ListViewLayoutBase layoutDefinition;
        private bool loaded;

        public RadListView()
        {
            dataView = new ListViewDataView(this);
            GroupDescriptors = new ObservableCollection<GroupDescriptorBase>();
            GroupDescriptors.CollectionChanged += (s, e) => Regroup();
            Content = rows;
        }

        public event EventHandler NativeControlLoaded;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public DataTemplate GroupHeaderTemplate
        {
            get { return (DataTemplate)GetValue(GroupHeaderTemplateProperty); }
            set { SetValue(GroupHeaderTemplateProperty, value); }
        }

        public ListViewLayoutBase LayoutDefinition
        {
            get { return layoutDefinition; }
            set
            {
                layoutDefinition = value;
                Render();
            }
        }

        public ObservableCollection<GroupDescriptorBase> GroupDescriptors { get; }

        public IDataViewCollection GetDataView()
        {
            return dataView;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent != null && !loaded)
            {
                loaded = true;
                // This is raised after the first time a parent is set, posted to the main thread.
                // There is no native control behind it, so it does not follow the creation of a
                // native control.
                Device.BeginInvokeOnMainThread(() => NativeControlLoaded?.Invoke(this, EventArgs.Empty));
            }
        }

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var listView = (RadListView)bindable;
            if (oldValue is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= listView.OnSourceCollectionChanged;
            if (newValue is INotifyCollectionChanged newCollection)
                newCollection.CollectionChanged += listView.OnSourceCollectionChanged;
            listView.Regroup();
        }

        private static void OnTemplateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var listView = (RadListView)bindable;
            listView.views = new ConditionalWeakTable<object, View>();
            listView.Render();
        }

        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Regroup();
        }

        private void Regroup()
        {
            var items = ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            dataView.Items = GroupDescriptors.Count == 0 ? items : Group(items, 0, null, dataView.Items);
            Render();
        }

        // Groups the items by the descriptor of this level; a group that existed before keeps its
        // expanded state, a new one starts expanded.
        private List<object> Group(List<object> items, int level, GroupHeaderContext parent, IReadOnlyList<object> oldNodes)
        {
            var descriptor = GroupDescriptors[level];
            var groups = new List<GroupHeaderContext>();
            foreach (var item in items)
            {
                var key = descriptor.GetKey(item);
                var group = groups.FirstOrDefault(g => Equals(g.Key, key));
                if (group == null)
                {
                    group = new GroupHeaderContext(key, level, parent);
                    groups.Add(group);
                }
                group.Items.Add(item);
            }

            var ordered = descriptor.SortOrder == SortOrder.Descending
                ? groups.OrderByDescending(g => g.Key, KeyComparer.Instance)
                : groups.OrderBy(g => g.Key, KeyComparer.Instance);
            var result = new List<object>();
            foreach (var group in ordered)
            {
                var oldGroup = oldNodes?.OfType<GroupHeaderContext>().FirstOrDefault(g => Equals(g.Key, group.Key));
                if (oldGroup != null)
                    group.IsExpanded = oldGroup.IsExpanded;
                if (level + 1 < GroupDescriptors.Count)
                    group.Items = Group(group.Items, level + 1, group, oldGroup?.Items);
                result.Add(group);
            }
            return result;
        }

        // Puts the views of the headers and of the items of expanded groups into the StackLayout.
        internal void Render()
        {
            foreach (var grid in cellGrids)
                grid.Children.Clear();
            cellGrids.Clear();
            rows.Children.Clear();
            AddRows(dataView.Items);
        }

        /// <summary>
        /// Every item of every expanded group gets its own view at once, and all of them go into
        /// one StackLayout. Nothing is virtualized or recycled, unlike Telerik's RadListView, which
        /// builds cells only for what is on screen.
        /// </summary>
        private void AddRows(IReadOnlyList<object> nodes)
        {
            var gridLayout = LayoutDefinition as ListViewGridLayout;
            Grid cells = null;
            foreach (var node in nodes)
            {
                if (node is GroupHeaderContext group)
                {
                    var header = GetHeaderView(group);
                    if (header != null)
                        rows.Children.Add(header);
                    if (group.IsExpanded)
                        AddRows(group.Items);
                    continue;
                }

                var view = GetItemView(node);
                if (view == null)
                    continue;
                if (gridLayout == null)
                {
                    rows.Children.Add(view);
                    continue;
                }
                if (cells == null)
                {
                    cells = new Grid { ColumnSpacing = gridLayout.HorizontalItemSpacing, RowSpacing = gridLayout.VerticalItemSpacing };
                    for (int i = 0; i < gridLayout.SpanCount; i++)
                        cells.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                    cellGrids.Add(cells);
                    rows.Children.Add(cells);
                }
                int index = cells.Children.Count;
                if (index % gridLayout.SpanCount == 0)
                    cells.RowDefinitions.Add(new RowDefinition { Height = gridLayout.ItemLength > 0 ? new GridLength(gridLayout.ItemLength) : GridLength.Auto });
                Grid.SetColumn(view, index % gridLayout.SpanCount);
                Grid.SetRow(view, index / gridLayout.SpanCount);
                cells.Children.Add(view);
            }
        }

        private View GetHeaderView(GroupHeaderContext group)
        {
            if (views.TryGetValue(group, out var header))
                return header;
            if (GroupHeaderTemplate == null)
                return null;
            header = (View)GroupHeaderTemplate.CreateContent();
            header.BindingContext = group;
            header.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    if (group.IsExpanded)
                        dataView.CollapseGroup(group);
                    else
                        dataView.ExpandGroup(group);
                })
            });
            views.Add(group, header);
            return header;
        }

        private View GetItemView(object item)
        {
            if (views.TryGetValue(item, out var view))
                return view;
            if (ItemTemplate == null)
                return null;
            var content = ItemTemplate.CreateContent();
            view = content as View;
            // A ViewCell is only a carrier here. Its View is detached and placed directly in the
            // layout, and the cell itself is dropped, so none of its events or context actions
            // take effect.
            if (content is ViewCell cell)
            {
                view = cell.View;
                cell.View = null;
            }
            view.BindingContext = item;
            views.Add(item, view);
            return view;
        }

        private class KeyComparer : IComparer<object>
        {
            public static readonly KeyComparer Instance = new KeyComparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                    return x == null ? (y == null ? 0 : -1) : 1;
                if (x.GetType() == y.GetType() && x is IComparable comparable)
                    return comparable.CompareTo(y);
                return string.CompareOrdinal(x.ToString(), y.ToString());
            }
        }
    }

    internal class ListViewDataView : IDataViewCollection
    {
        private readonly RadListView owner;

        public ListViewDataView(RadListView owner)
        {
            this.owner = owner;
        }

        public IReadOnlyList<object> Items { get; set; } = new List<object>();

        public IEnumerable<IDataGroup> GetGroups(Predicate<IDataGroup> condition = null)
        {
            return AllGroups(Items).Where(g => condition == null || condition(g)).ToList();
        }

        public void ExpandGroup(IDataGroup group)
        {
            SetExpanded(group, true);
        }

        public void CollapseGroup(IDataGroup group)
        {
            SetExpanded(group, false);
        }

        public void CollapseAll()
        {
            foreach (var group in AllGroups(Items))
                group.IsExpanded = false;
            owner.Render();
        }

        private void SetExpanded(IDataGroup group, bool expanded)
        {
            if (group is GroupHeaderContext context && context.IsExpanded != expanded)
            {
                context.IsExpanded = expanded;
                owner.Render();
            }
        }

        private static IEnumerable<GroupHeaderContext> AllGroups(IReadOnlyList<object> nodes)
        {
            foreach (var group in nodes.OfType<GroupHeaderContext>())
            {
                yield return group;
                foreach (var child in AllGroups(group.Items))
                    yield return child;
            }
        }
    }
}
