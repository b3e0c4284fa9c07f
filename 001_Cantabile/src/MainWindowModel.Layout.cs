/*
 * Keeps a managed list of HostTransport items mirrored into a native object created in the
 * constructor. Adding an item rewinds it and passes its native handle with its list position to
 * SetPointer. Selecting forwards the chosen handle as argument 0 and raises SelectionChanged.
 */
using System;
using System.Collections.Generic;

public sealed class SelectableItemList : AttachableObject
{
    // user selected item
    private HostTransport _selectedItem;

    private event Action SelectionChanged;

    private List<HostTransport> _items = new List<HostTransport>();

    public SelectableItemList() : base(CoreInterop.Interop_Construct(HandleKind.SelectableItemList, IntPtr.Zero))
    {
    }

    public HostTransport GetSelectedItem()
    {
        return _selectedItem;
    }

    public void SetSelectedItem(HostTransport value)
    {
        // Re-selecting the same item returns early, so no native call is made and no event is
        // raised.
        if (_selectedItem == value) return;
        _selectedItem = value;
        MakeArgument(0, NativeHandleExtensions.GetNativeHandle(_selectedItem));

        if (SelectionChanged != null)
            SelectionChanged();
    }

    public void AddSelectionChanged(Action handler)
    {
        SelectionChanged += handler;
    }

    public void RemoveSelectionChanged(Action handler)
    {
        SelectionChanged -= handler;
    }

    // Add item
    internal void AddItem(HostTransport item)
    {
        item.Rewind();
        _items.Add(item);
        // The position is Count - 1 after Add, so the third item added gets index 2.
        SetPointer(_items.Count - 1, NativeHandleExtensions.GetNativeHandle(item));
    }

    // Remove item
    internal void RemoveItem(HostTransport item)
    {
        // Clearing the selection first notifies listeners and passes the null item's handle to the
        // native side before the item goes away.
        if (_selectedItem == item)
            SetSelectedItem(null);
        item.Rewind();
        // IndexOf is taken before Remove so the index still refers to this item. An item that is
        // not in the list yields -1.
        ResetOption(_items.IndexOf(item));
        _items.Remove(item);
    }
}
