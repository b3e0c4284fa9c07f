/// <summary>
/// Undoable insertion of a note into a collection at a fixed index; reverting removes whatever sits
/// at that index, so undo must follow redo order.
/// </summary>
internal sealed class InsertItemAction : ReversibleAction<RackDocument>
{
	// Fields

	private ItemCollection collection;

	private int index;

	private TextNote item;

	// Methods

	public InsertItemAction(ItemCollection a, int b, TextNote o)
	{
		SetName(Localizer.Localize(StringTable2.cca(-1952181125)));
		collection = a;
		index = b;
		item = o;
	}

	public override void Apply(RackDocument a)
	{
		collection.Insert(index, item);
	}

	public override void Revert(RackDocument a)
	{
		collection.RemoveAt(index);
	}
}
