/// <summary>
/// Moves a song within the set list; undo calls the same move with the indices reversed.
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
        model.GetSongs().Move(_firstIndex, _secondIndex);
    }

    public override void Revert(SetListModel model)
    {
        model.GetSongs().Move(_secondIndex, _firstIndex);
    }
}
