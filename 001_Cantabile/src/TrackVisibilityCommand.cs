/// <summary>
/// Undoable step: Apply sets the locked state of the item with the given id to the new value, and
/// Revert sets it back to the old one. Both act on the document captured at construction, not on
/// the target argument. The step's name follows the new state.
/// </summary>
internal sealed class TrackVisibilityCommand : ReversibleAction<RackDocument>
{
    public TrackVisibilityCommand(RackDocument document, long id, bool oldState, bool newState)
    {
        SetName(newState ? Localizer.Localize(Strings.TrackVisibilityCommand_On) : Localizer.Localize(Strings.TrackVisibilityCommand_Off));
        _document = document;
        _id = id;
        _oldState = oldState;
        _newState = newState;
    }

    RackDocument _document;
    long _id;
    bool _oldState;
    bool _newState;

    public override void Apply(RackDocument target)
    {
        _document.SetStateLockedById(_id, _newState);
    }

    public override void Revert(RackDocument target)
    {
        _document.SetStateLockedById(_id, _oldState);
    }
}
