/// <summary>
/// Reversible removal from an ItemCollection. The item at the index is captured at construction, so
/// the index must be valid then. Apply removes that position and Revert reinserts the item there.
/// </summary>
sealed class ListRemoveAction : ReversibleAction<RackDocument>
{
	ItemCollection _items;
	int _index;
	TextNote _item;

	public ListRemoveAction(ItemCollection items, int index)
	{
		SetName(Localizer.Localize(StringTable2.Get(-1952181166)));
		_items = items;
		_index = index;
		_item = items[_index];
	}

	public override void Apply(RackDocument document)
	{
		_items.RemoveAt(_index);
	}

	public override void Revert(RackDocument document)
	{
		_items.Insert(_index, _item);
	}
}
