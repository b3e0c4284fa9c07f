/*
 * Undo entry for inserting a playlist item. Apply removes the item at the index it had when the
 * entry was created, and Revert reinserts it there and selects it.
 */
using System;

sealed class InsertChildUndo : ReversibleAction<RackDocument> {
    ItemList owner;
    PlaylistItem item;
    int index;

    public InsertChildUndo(PlaylistItem item) {
        SetName(Localizer.Localize(StringTable2.Get(-1951939058)));
        owner = item.GetOwner();
        this.item = item;
        index = owner.GetChildren().IndexOf(item);
    }
    public override void Apply(RackDocument document) {
        owner.GetChildren().RemoveAt(index);
    }

    public override void Revert(RackDocument document) {
        owner.GetChildren().Insert(index, item);
        owner.SelectIndex(index, true);
    }
}
