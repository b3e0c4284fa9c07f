/// <summary>
/// Reversible move of a binding from its owning item into another item at a given index. The
/// constructor records the old owner and position so Revert can put the binding back.
/// </summary>
sealed class TransferScreen : ReversibleAction<RackDocument>
{
    private ParameterBinding _model;
    private PlaylistItem _window;
    private int _index;
    private PlaylistItem _collection;
    private int _oldIndex;

    public TransferScreen(ParameterBinding c, PlaylistItem w, int index)
    {
        SetName(Localizer.Localize(StringTable2.cca(-1952129688)));
        _model = c;
        _window = w;
        _index = index;

        // Find the collection that contains the binding
        _collection = c.GetOwner();
        _oldIndex = _collection.IndexOfItem(c);
    }

    public override void Apply(RackDocument context)    
    {
        _collection.RemoveItemAt(_oldIndex);
        _window.InsertItem(_index, _model);
    }

    public override void Revert(RackDocument context) 
    {
        // Removes from the target first and then reinserts at the old index, running Apply's steps
        // in reverse order.
        _window.RemoveItemAt(_index);
        _collection.InsertItem(_oldIndex, _model);
    }
}
