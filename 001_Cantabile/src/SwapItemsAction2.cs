using Cantabile.Core;

internal sealed class SwapItemsAction2 : ReversibleAction<RackDocument> {
	private int firstIndex;

	private int secondIndex;

	public SwapItemsAction2(int first, int second) {
		SetName(Localizer.Localize(StringTable2.cca(-1952155237)));
		firstIndex = first;
		secondIndex = second;
	}

	public override void Apply(RackDocument document) {
		document.GetStates().Move(firstIndex, secondIndex);
	}

	/// <summary>
	/// Undo calls Move with the same two indices in reverse order.
	/// </summary>
	public override void Revert(RackDocument document) {
		document.GetStates().Move(secondIndex, firstIndex);
	}
}
