/*
 * Builds a flat row list for a list view from a two-level source of groups and their children,
 * where each row is either a group header or one child of an expanded group. The private _map
 * turns a flat row index into a group and child pair, with child -1 for the header. A header
 * always comes before its child rows, and child rows are present only while the group is expanded.
 * The abstract members supply the source data, and the Insert, Remove and Move methods query that
 * source, so it must already reflect each change. The class also acts as the list's IListProvider,
 * answering row count, height and views from _map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit.Composited;

public abstract class GroupedListBase : ListPanelBase, IListProvider
{
    public abstract int SourceCount();
    public abstract int GetChildCount(int itemIndex);
    public abstract NavigableListRow GetItemView(int itemIndex);
    public abstract NavigableListRow GetChildView(int itemIndex, int childIndex);
    public abstract bool IsExpanded(int itemIndex);
    public abstract void SetExpanded(int itemIndex, bool expanded);

    /// <summary>
    /// ReloadEntries runs inside this constructor and calls SourceCount, IsExpanded and
    /// GetChildCount. These virtual calls reach the derived overrides before the derived
    /// constructor body has run, so those overrides must not depend on state set there.
    /// </summary>
    public GroupedListBase(SegmentedBar.Segment[] views) : base(views)
    {
        GetListView().Provider = this;

        ReloadEntries();

        list.SelectionChanged += () => OnSelectionChanged();
    }

    protected virtual void OnSelectionChanged()
    {
    }

    /// <summary>
    /// One row of _map. ChildIndex is -1 for a group header and the child's position otherwise.
    /// IsGroupExpanded is only ever set on header entries.
    /// </summary>
    class ListEntry
    {
        public int GroupIndex;
        public int ChildIndex;
        public bool IsGroupExpanded;

        public ListEntry(int index, int child)
        {
            this.GroupIndex = index;
            this.ChildIndex = child;
        }

        public override string ToString()
        {
            return string.Format("index: {0}, child: {1}, expanded: {2}", GroupIndex, ChildIndex, IsGroupExpanded);
        }
    }

    /// <summary>
    /// Example: group 0 expanded with two children and group 1 collapsed gives (0,-1), (0,0),
    /// (0,1), (1,-1), so flat row 2 is child 1 of group 0 and row 3 is group 1's header.
    /// </summary>
    List<ListEntry> _map = new List<ListEntry>();

    /// <summary>
    /// An out-of-range index returns false with both outputs set to -1 instead of throwing.
    /// </summary>
    public bool TryGetPosition(int index, out int p, out int c)
    {
        if (index < 0 || index >= _map.Count)
        {
            p = -1;
            c = -1;
            return false;
        }

        p = _map[index].GroupIndex;
        c = _map[index].ChildIndex;
        return true;
    }

    /// <summary>
    /// Children follow their header directly, so child c sits c + 1 rows after it; for the example
    /// map, group 0 child 1 is 0 + 1 + 1 = 2. The result names a real row only while the group is
    /// expanded.
    /// </summary>
    public int GetFlatIndex(int itemIndex, int childIndex)
    {
        return FindFlatIndex(itemIndex) + childIndex + 1;
    }

    public void SelectGroup(int itemIndex)
    {
        list.CurrentItem = FindFlatIndex(itemIndex);
    }

    public void SelectChild(int itemIndex, int childIndex)
    {
        list.CurrentItem = FindFlatIndex(itemIndex) + childIndex + 1;
    }

    public void SelectGroupAfterUpdate(int itemIndex)
    {
        list.SelectItemAfterUpdate(FindFlatIndex(itemIndex));
    }

    /// <summary>
    /// A collapsed group has no child rows, so a selection is scheduled only when the header entry
    /// is marked expanded.
    /// </summary>
    public void SelectChildIfExpanded(int itemIndex, int childIndex)
    {
        var mappedIndex = FindFlatIndex(itemIndex);
        if (_map[mappedIndex].IsGroupExpanded)
        {
            list.SelectItemAfterUpdate(FindFlatIndex(itemIndex) + childIndex + 1);
        }
    }

    /// <summary>
    /// Every entry from the insertion point onward moves up one group index before the new header
    /// takes that slot. For example, inserting group 1 into (0,-1), (1,-1) first renumbers the
    /// second entry to 2, then gives (0,-1), (1,-1), (2,-1).
    /// </summary>
    public void InsertGroup(int itemIndex)
    {
        list.StartUpdates();

        // Find where it belongs
        var mi = FindFlatIndex(itemIndex);

        // Can't find it, so insert at the end
        if (mi < 0)
            mi = _map.Count;

        // Re-number the existing items
        for (int i = mi; i < _map.Count; i++)
        {
            _map[i].GroupIndex++;
        }

        // Insert the mapped item
        _map.Insert(mi, new ListEntry(itemIndex, -1));

        // Insert into the list
        list.InsertItem(mi);

        // Expanded?
        if (IsExpanded(itemIndex))
        {
            // IsExpanded is read from the source, so a group that arrives already expanded gets
            // its child rows at once.
            ExpandItem(itemIndex, mi, true);
        }

        list.EndUpdates();
    }

    public void RemoveGroup(int itemIndex)
    {
        list.StartUpdates();

        // Find where it is
        var mi = FindFlatIndex(itemIndex);

        // Find how many to delete
        int del = 0;
        // A group's header and child rows are contiguous and share its GroupIndex, so counting
        // forward from the header finds all of them.
        for (int i = mi; i < _map.Count; i++)
        {
            if (_map[i].GroupIndex != itemIndex)
                break;
            del++;
        }

        // Delete them
        for (int i = 0; i < del; i++)
        {
            // Removing at the same index each time works because the following rows shift up into
            // mi after each removal.
            _map.RemoveAt(mi);
            list.DeleteItem(mi);
        }

        // Renumber the following items
        for (int i = mi; i < _map.Count; i++)
        {
            _map[i].GroupIndex--;
        }

        list.EndUpdates();
    }

    /// <summary>
    /// First removes the group's block from _map and renumbers later groups down, as if the group
    /// were deleted. It then finds toItemIndex in the reduced map, renumbers groups from there up,
    /// and reinserts the block as fresh entries. Only the header keeps the saved expanded flag.
    /// </summary>
    public void MoveGroup(int fromItemIndex, int toItemIndex)
    {
        list.StartUpdates();

        var fromIndex = FindFlatIndex(fromItemIndex);

        var expanded = _map[fromIndex].IsGroupExpanded;

        // How many sub items?
        int count = 0;
        for (int i = fromIndex; i < _map.Count; i++)
        {
            if (_map[i].GroupIndex != fromItemIndex)
                break;
            count++;
        }

        // Remove from the mapping
        for (int i = 0; i < count; i++)
        {
            _map.RemoveAt(fromIndex);
        }

        // Renumber following items
        for (int i = fromIndex; i < _map.Count; i++)
        {
            _map[i].GroupIndex--;
        }

        // Find where it belongs
        var toIndex = FindFlatIndex(toItemIndex);

        // Can't find it, so insert at the end
        if (toIndex < 0)
            toIndex = _map.Count;

        // Renumber following items
        for (int i = toIndex; i < _map.Count; i++)
        {
            _map[i].GroupIndex++;
        }

        // Insert it again
        for (int i = 0; i < count; i++)
        {
            // -1 + i gives -1 for the header and 0, 1 and so on for the children, matching each
            // entry's offset from the header.
            var mi = new ListEntry(toItemIndex, -1 + i);

            if (i == 0)
                mi.IsGroupExpanded = expanded;

            _map.Insert(toIndex + i, mi);
        }

        for (int i = 0; i < count; i++)
        {
            if (fromItemIndex > toItemIndex)
                list.MoveItem(fromIndex + i, toIndex + i);
            else
                list.MoveItem(fromIndex, toIndex + count - 1);
        }

        list.EndUpdates();
    }

    /// <summary>
    /// A collapsed group has no child rows, so nothing changes. Otherwise the new entry goes at
    /// header + childIndex + 1, and the later children of the same group get ChildIndex one higher,
    /// so each still equals its offset from the header.
    /// </summary>
    public void InsertChild(int itemIndex, int childIndex)
    {
        // Find where it is
        var i = FindFlatIndex(itemIndex);
        if (!_map[i].IsGroupExpanded)
            return;

        i = i + childIndex + 1;
        _map.Insert(i, new ListEntry(itemIndex, childIndex));
        for (var j = i + 1; j < _map.Count; j++)
        {
            if (_map[j].GroupIndex != itemIndex)
                break;

            _map[j].ChildIndex++;
        }

        list.InsertItem(i);
    }

    public void RemoveChild(int itemIndex, int childIndex)
    {
        // Find where it is
        var i = FindFlatIndex(itemIndex);
        if (!_map[i].IsGroupExpanded)
            return;

        i = i + childIndex + 1;
        _map.RemoveAt(i);
        for (var j = i; j < _map.Count; j++)
        {
            if (_map[j].GroupIndex != itemIndex)
                break;

            _map[j].ChildIndex--;
        }
        // FindFlatIndex still returns the header row here, because only a row after it was
        // removed, so this deletes the same flat row just removed from _map.
        list.DeleteItem(FindFlatIndex(itemIndex) + childIndex + 1);
    }

    /// <summary>
    /// _map is left unchanged because each child entry's ChildIndex equals its offset from the
    /// header, and a move keeps the same set of offsets; only the list view reorders.
    /// </summary>
    public void MoveChild(int itemIndex, int fromChildIndex, int toChildIndex)
    {
        // Find where it is
        var i = FindFlatIndex(itemIndex);
        if (!_map[i].IsGroupExpanded)
            return;

        list.StartUpdates();
        list.MoveItem(i + fromChildIndex + 1, i + toChildIndex + 1);
        list.EndUpdates();
    }

    /// <summary>
    /// update is false from ReloadEntries, which builds all of _map first and then reloads the list
    /// once. It is true when the list already shows the group and needs the new rows inserted.
    /// </summary>
    void ExpandItem(int itemIndex, int idx, bool update)
    {
        int children = GetChildCount(itemIndex);

        _map[idx].IsGroupExpanded = true;

        for (int i = 0; i < children; i++)
        {
            _map.Insert(idx + i + 1, new ListEntry(itemIndex, i));
        }

        if (update)
        {
            list.StartUpdates();
            for (int i = 0; i < children; i++)
            {
                list.InsertItem(idx + i + 1);
            }
            list.EndUpdates();
        }
    }

    /// <summary>
    /// GetChildCount must return the same count as when the group was expanded, because RemoveRange
    /// removes exactly that many rows after the header.
    /// </summary>
    void CollapseItem(int itemIndex, int idx, bool update)
    {
        int children = GetChildCount(itemIndex);

        _map[idx].IsGroupExpanded = false;

        _map.RemoveRange(idx + 1, children);

        if (update)
        {
            list.StartUpdates();
            for (int i = 0; i < children; i++)
            {
                list.DeleteItem(idx + 1);
            }
            list.EndUpdates();
        }
    }

    /// <summary>
    /// A linear scan that returns the first entry with this GroupIndex, which is always the header
    /// because it comes before its children. It returns -1 when the group is absent, and every
    /// method that calls it pays a scan over all rows.
    /// </summary>
    public int FindFlatIndex(int itemIndex)
    {
        for (int i = 0; i < _map.Count; i++)
        {
            if (_map[i].GroupIndex == itemIndex)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Rebuilds _map from scratch in group order and expands each expanded group without updating
    /// individual list rows, so only one full list reload follows.
    /// </summary>
    public void ReloadEntries()
    {
        _map.Clear();

        int items = SourceCount();
        for (int i = 0; i < items; i++)
        {
            _map.Add(new ListEntry(i, -1));

            if (IsExpanded(i))
            {
                ExpandItem(i, _map.Count - 1, false);
            }
        }

        list.ReloadData();
    }

    // Updates the expand button of a group's row, if the row is active
    void UpdateExpandButton(int itemIndex)
    {
        var row = GetListView().FindActiveItem<NavigableListRow>(FindFlatIndex(itemIndex));
        if (row == null)
            return;

        // Find the button subview
        var cv = row.AllSubViews(false).FirstOrDefault(x => x is ActionButton) as ActionButton;
        if (cv != null)
            cv.StateChecked = IsExpanded(itemIndex);
    }

    /// <summary>
    /// Acts only when the source's IsExpanded disagrees with the header entry, so calling it again
    /// does nothing.
    /// </summary>
    public void RefreshGroupState(int itemIndex)
    {
        var i = FindFlatIndex(itemIndex);

        if (IsExpanded(itemIndex))
        {
            if (!_map[i].IsGroupExpanded)
            {
                ExpandItem(itemIndex, i, true);
                UpdateExpandButton(itemIndex);
            }
        }
        else
        {
            if (_map[i].IsGroupExpanded)
            {
                CollapseItem(itemIndex, i, true);
                UpdateExpandButton(itemIndex);
            }
        }
    }

    /// <summary>
    /// The view may belong to a child row, but its GroupIndex still names the owning group.
    /// SetExpanded must run before RefreshGroupState because the refresh reads IsExpanded to decide
    /// between expanding and collapsing.
    /// </summary>
    public void SetItemChecked(View view, bool isChecked)
    {
        var index = GetListView().IndexOfView(view);
        if (index < 0)
            return;

        var itemIndex = _map[index].GroupIndex;
        if (IsExpanded(itemIndex) != isChecked)
        {
            list.CurrentItem = FindFlatIndex(itemIndex);
            SetExpanded(itemIndex, isChecked);
            RefreshGroupState(itemIndex);
        }
    }

    public void ToggleItemChecked(View view)
    {
        var index = GetListView().IndexOfView(view);
        if (index < 0)
            return;

        var itemIndex = _map[index].GroupIndex;
        list.CurrentItem = FindFlatIndex(itemIndex);
        SetExpanded(itemIndex, !IsExpanded(itemIndex));
        RefreshGroupState(itemIndex);
    }

    /// <summary>
    /// Key is the group and Value is the child, with -1 for a header row; both are -1 when there is
    /// no current row.
    /// </summary>
    public KeyValuePair<int, int> CurrentPosition()
    {
        var idx = list.CurrentItem;
        if (idx == -1)
            return new KeyValuePair<int, int>(-1, -1);

        var i = _map[idx];
        return new KeyValuePair<int, int>(i.GroupIndex, i.ChildIndex);
    }

    public IEnumerable<int> GetSelectedItems()
    {
        return from i in list.SelectedItems
               let mi = _map[i]
               where mi.ChildIndex == -1
               select mi.GroupIndex;
    }

    public IEnumerable<KeyValuePair<int, int>> GetSelectedPositions()
    {
        return from i in list.SelectedItems
               select new KeyValuePair<int, int>(_map[i].GroupIndex, _map[i].ChildIndex);
    }

    public IEnumerable<KeyValuePair<int, int>> GetSelectedChildPositions()
    {
        return from i in list.SelectedItems
               let mi = _map[i]
               where mi.ChildIndex >= 0
               select new KeyValuePair<int, int>(mi.GroupIndex, mi.ChildIndex);
    }

    /// <summary>
    /// Only selected child rows count. They are returned if they all belong to one group; otherwise
    /// the result is empty, including when no child is selected. The query runs again each time the
    /// result is enumerated.
    /// </summary>
    public IEnumerable<KeyValuePair<int, int>> GetSingleGroupSelection()
    {
        var selection = GetSelectedChildPositions();
        bool same = selection.Select(x => x.Key).Distinct().Count() == 1;
        return (same ? selection : Enumerable.Empty<KeyValuePair<int, int>>());
    }

    /// <summary>
    /// Acts only when the current row is a child, and moves the current item to that child's group
    /// header.
    /// </summary>
    public void ReselectCurrent()
    {
        if (CurrentPosition().Value >= 0)
            list.MoveCurrentItem(FindFlatIndex(CurrentPosition().Key), SelectMode.Move, true);
    }

    #region IListProvider Members

    int IListProvider.GetItemCount()
    {
        return _map.Count;
    }

    /// <summary>
    /// Every row is 30 high, whatever its index.
    /// </summary>
    double IListProvider.GetItemHeight(int index)
    {
        const double ItemHeight = 30;

        return ItemHeight;
    }

    /// <summary>
    /// Header rows get the group's expanded state pushed into their first ActionButton when
    /// GetMode() returns 0, so the button matches the source's IsExpanded.
    /// </summary>
    View IListProvider.GetItemView(int index)
    {
        var item = _map[index];

        // Normal item, just use the item view
        if (item.ChildIndex == -1)
        {
            var itemView = GetItemView(item.GroupIndex);

            // Show whether it's expanded
            if (itemView.GetMode() == 0)
            {
                var cv = itemView.AllSubViews(false).FirstOrDefault(w => w is ActionButton) as ActionButton;
                if (cv != null)
                    cv.StateChecked = IsExpanded(item.GroupIndex);
            }

            return itemView;
        }

        // Child item
        else
        {
            return GetChildView(item.GroupIndex, item.ChildIndex);
        }
    }

    void IListProvider.SetList(ListView list)
    {
    }

    bool IListProvider.IsHeaderItem(int index)
    {
        return false;
    }

    void IListProvider.OnItemClicked(int index, GuiKit.PointerKind mouseButton)
    {
    }
    #endregion
}
