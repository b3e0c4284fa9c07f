/// <summary>
/// Undoable insert of an item into a set list's songs at a fixed index. Revert removes whatever
/// item then sits at that index.
/// </summary>
internal sealed class InsertItemCommand2 : ReversibleAction<SetListModel>
{
	private int index;
	private ColoredItemBase item;

	public InsertItemCommand2(int index, ColoredItemBase item)
	{
		this.index = index;
		this.item = item;
		SetName(Localizer.Localize(StringTable2.Get(-1952091914)));
	}

	public override void Apply(SetListModel model)
	{
		model.GetSongs().Insert(index, item);
	}

	public override void Revert(SetListModel model)
	{
		model.GetSongs().RemoveAt(index);
	}
}
