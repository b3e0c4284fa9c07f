using GuiKit.Composited;

// Base class for list view based editors

abstract class ListProviderBase : ListPanelBase, IListProvider
{
    // Methods to be provided by derived
    public abstract int GetItemCount();
    public abstract View GetItemView(int n);
    public abstract double GetItemHeight(int n);

    /// <summary>
    /// The provider must be set before the reload, so the first load asks this object for its
    /// items.
    /// </summary>
    public ListProviderBase(SegmentedBar.Segment[] segments) : base(segments)
    {
        GetListView().Provider = this;
        InternalOnListChanged();
        list.SelectionChanged += OnSelectionChanged;
    }

    /// <summary>
    /// Discards cached item views and counts; call this whenever the underlying data changes.
    /// </summary>
    void InternalOnListChanged()
    {
        // Completely refresh any composited view
        list.ReloadData();
    }

    /// <summary>
    /// Raised from the list's SelectionChanged event. The default does nothing.
    /// </summary>
    protected virtual void OnSelectionChanged()
    {
    }

    public void SetList(ListView view)
    {
    }

    public virtual void OnItemClicked(int i, GuiKit.PointerKind pk)
    {
    }

    // For headers (if any)
    public virtual bool IsHeaderItem(int index)
    {
        return false;
    }
}
