/// <summary>
/// Swaps two songs in the set list; undo calls the same swap with the indices reversed.
/// </summary>
internal sealed class SwapItemsAction : ReversibleAction<SetListModel>
{
    int _firstIndex;
    int _secondIndex;

    public SwapItemsAction(int firstIndex, int secondIndex)
    {
        SetName(Localizer.Localize(StringTable2.cca(-1952180683)));
        _firstIndex = firstIndex;
        _secondIndex = secondIndex;
    }

    public override void Apply(SetListModel model)
    {
        // Indices are stored as given; they must still be valid when undo or redo runs.
        model.GetSongs().gcb(_firstIndex, _secondIndex);
    }

    public override void __nc440d94e6112b5aadfe3ae2b(SetListModel model)
    {
        model.GetSongs().gcb(_secondIndex, _firstIndex);
    }
}
