/// <summary>
/// An undoable rename of a playlist item: the constructor records the item's current name before
/// any change, Apply sets the given value and Revert puts the recorded name back.
/// </summary>
class ValueToggleAction : ReversibleAction<RackDocument>
{
    public ValueToggleAction(ItemList list, PlaylistItem item, string value)
    { 
        SetName (Localizer.Localize(StringTable2.cca(-1952085502)));
        this.list=list;
        this.item=item;
        // The old name is read here, so the action must be built before anything changes the item.
        oldName=item.GetName();
        newName=value;
    }

    public override void Apply(RackDocument document)
    {
        item.SetName(newName);
    }

    public override void Revert(RackDocument document)
    {
        item.SetName(oldName);
    }

    ItemList list;
    PlaylistItem item;
    string oldName;
    string newName;
}
