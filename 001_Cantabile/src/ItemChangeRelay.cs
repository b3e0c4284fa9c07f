/// <summary>
/// Undoable action that inserts a binding into a playlist item at a fixed index. Reverting removes
/// whatever sits at that same index.
/// </summary>
sealed class ItemChangeRelay : ReversibleAction<RackDocument>
{
    PlaylistItem _item;
    int _index;
    ParameterBinding _binding;

    public ItemChangeRelay(PlaylistItem item, int index, ParameterBinding binding)
    {
        SetName(Localizer.Localize("Insert Item"));
        _item = item;
        _index = index;
        _binding = binding;
    }

    public override void Apply(RackDocument document)
    {
        _item.InsertItem(_index, _binding);
    }

    public override void Revert(RackDocument document)
    {
        _item.RemoveItemAt(_index);
    }
}
