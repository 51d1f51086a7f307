// Stands in for Telerik UI for Xamarin's Telerik.XamarinForms.Common and .Common.Data types that the
// app's pages name: the group sort order and the data view of a RadListView with its groups.
using System;
using System.Collections.Generic;

namespace Telerik.XamarinForms.Common
{
    public enum SortOrder
    {
        Ascending,
        Descending
    }
}

namespace Telerik.XamarinForms.Common.Data
{
    /// <summary>
    /// A group of a RadListView's data view.
    /// </summary>
    public interface IDataGroup
    {
        object Key { get; }

        bool IsExpanded { get; }

        /// <summary>
        /// null for a top-level group.
        /// </summary>
        IDataGroup ParentGroup { get; }
    }

    /// <summary>
    /// The grouped data of a RadListView, kept up to date as the data changes.
    /// </summary>
    public interface IDataViewCollection
    {
        /// <summary>
        /// The top-level groups, or the items when nothing is grouped.
        /// </summary>
        IReadOnlyList<object> Items { get; }

        /// <summary>
        /// Every group at every level, depth-first, each parent before its children.
        /// </summary>
        IEnumerable<IDataGroup> GetGroups(Predicate<IDataGroup> condition = null);

        void ExpandGroup(IDataGroup group);

        void CollapseGroup(IDataGroup group);

        void CollapseAll();
    }
}
