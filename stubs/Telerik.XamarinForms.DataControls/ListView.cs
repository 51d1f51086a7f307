// Stands in for Telerik UI for Xamarin's Telerik.XamarinForms.DataControls.ListView types that the app's
// pages use with RadListView: the item template cell, the grid layout, the group descriptors and the
// group header context (the BindingContext of a group header, also the data view's group).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Telerik.XamarinForms.Common;
using Telerik.XamarinForms.Common.Data;
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataControls.ListView
{
    /// <summary>
    /// Root of a RadListView item template; RadListView shows its View with the item as BindingContext.
    /// </summary>
    [ContentProperty("View")]
    public class ListViewTemplateCell : ViewCell
    {
    }

    public abstract class ListViewLayoutBase
    {
    }

    /// <summary>
    /// Lays the items of a group out in SpanCount columns of rows ItemLength high.
    /// </summary>
    public class ListViewGridLayout : ListViewLayoutBase
    {
        public int SpanCount { get; set; } = 1;

        public double ItemLength { get; set; } = -1;

        public double HorizontalItemSpacing { get; set; }

        public double VerticalItemSpacing { get; set; }
    }

    public abstract class GroupDescriptorBase
    {
        public SortOrder SortOrder { get; set; }

        internal abstract object GetKey(object item);
    }

    /// <summary>
    /// Groups the items by the key KeyExtractor gives; groups are ordered by key in SortOrder.
    /// </summary>
    public class DelegateGroupDescriptor : GroupDescriptorBase
    {
        public Func<object, object> KeyExtractor { get; set; }

        internal override object GetKey(object item)
        {
            return KeyExtractor(item);
        }
    }

    /// <summary>
    /// One group: Items holds its child groups, or its data items at the last level.
    /// </summary>
    public class GroupHeaderContext : IDataGroup, INotifyPropertyChanged
    {
        private bool isExpanded = true;

        internal GroupHeaderContext(object key, int level, GroupHeaderContext parentGroup)
        {
            Key = key;
            Level = level;
            ParentGroup = parentGroup;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public object Key { get; }

        public int Level { get; }

        public IDataGroup ParentGroup { get; }

        public List<object> Items { get; internal set; } = new List<object>();

        public bool IsExpanded
        {
            get { return isExpanded; }
            internal set
            {
                isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsExpanded"));
            }
        }
    }
}

namespace Telerik.XamarinForms.DataControls.ListView.DataSources
{
    // Named by a `using` only (PhotosListView.xaml.cs); a namespace needs a type to exist.
    internal static class NamespaceMarker
    {
    }
}

namespace Telerik.XamarinForms.DataControls.Scheduler
{
    // Named by a `using` only (AppointmentSql.cs); a namespace needs a type to exist.
    internal static class NamespaceMarker
    {
    }
}
