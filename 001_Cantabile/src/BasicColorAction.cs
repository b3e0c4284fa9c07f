/*
 * Undoable colour change for one set-list item. Apply sets the new colour and Revert the old, and
 * both report the item to the model as changed.
 */
using Cantabile;

internal sealed class BasicColorAction : ReversibleAction<SetListModel>
{
    ColoredItemBase _item;
    BasicColor _oldColor;
    BasicColor _newColor;

    public BasicColorAction(ColoredItemBase item, BasicColor color)
    {
        SetName(StringTable2.cca(-1952155254));
        _item = item;
        _newColor = color;
        // The old colour is read here at construction, so create the action before the item's
        // colour changes.
        _oldColor = _item.GetColor();
    }

    public override void Apply(SetListModel model)
    {
        _item.SetColor(_newColor);
        model.OnSongUpdated(ItemActionKind.Changed, _item);
    }

    public override void Revert(SetListModel model)
    {
        _item.SetColor(_oldColor);
        model.OnSongUpdated(ItemActionKind.Changed, _item);
    }
}
