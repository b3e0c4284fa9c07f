/// <summary>
/// Reversible action on a SetListModel's songs. Apply removes the entry at the stored index, and
/// Revert inserts the stored item back at that index.
/// </summary>
sealed class ListAddAction : ReversibleAction<SetListModel>
{
	int _index;
	ColoredItemBase _item;

	public ListAddAction(int index, ColoredItemBase item)
	{
		_index = index;
		_item = item;
		SetName(Localizer.Localize(StringTable2.Get(-1952180725)));
	}

	public override void Apply(SetListModel model)
	{
		model.GetSongs().RemoveAt(_index);
	}

	public override void Revert(SetListModel model)
	{
		model.GetSongs().Insert(_index, _item);
	}
}
