/*
 * Undoable edit of one item, recorded as JSON snapshots. The before state is taken at construction
 * and the edit callback runs on the first Apply only. Later calls to Apply and Revert restore the
 * after or the before snapshot.
 */
using System;

internal sealed class IdentityRestoreAction : ReversibleAction<SetListModel>
{
    ColoredItemBase _item;
    string _before;
    string _after;
    Action _edit;

    public IdentityRestoreAction(ColoredItemBase item, Action edit)
    {
        SetName(Localizer.Localize(StringTable2.cca(-1952091962)));
        _item = item;
        _before = Serializer.ToJsonString(item, SerializeOptions.None);
        _edit = edit;
    }

    public ColoredItemBase GetItem()
    {
        return _item;
    }

    public override void Apply(SetListModel model)
    {
        if (_edit != null)
        {
            _edit();
            _edit = null;
            _after = Serializer.ToJsonString(_item, SerializeOptions.None);
            // An edit that leaves the serialized form unchanged throws here, and _edit has already
            // been cleared by then.
            if (_after == _before)
                throw new BridgeException();
        }
        else
        {
            Serializer.PopulateFromString(_after, _item, SerializeOptions.None);
        }
        model.OnSongUpdated(ItemActionKind.Changed, _item);
    }

    public override void Revert(SetListModel model)
    {
        Serializer.PopulateFromString(_before, _item, SerializeOptions.None);
        model.OnSongUpdated(ItemActionKind.Changed, _item);
    }
}
