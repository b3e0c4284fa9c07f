/// <summary>
/// Renames a connection reversibly and keeps its MIDI assignments pointing at it. Apply reads the
/// stored binding name before and after SetName, has the document rename that binding and keeps the
/// returned token. Revert restores the old name and passes the token to UndoRename.
/// </summary>
internal sealed class RenameAction : ReversibleAction<RackDocument>
{
    Connection _connection;
    string _newName;
    string _oldName;
    object _renameToken;

    public RenameAction(Connection connection, string newName)
    {
        _connection = connection;
        _oldName = connection.GetName();
        _newName = newName;
    }

    public override void Apply(RackDocument document)
    {
        string oldBindingId = null;
        IBindingSource source = _connection;
        if (source != null)
            oldBindingId = source.GetStoredName();

        _connection.SetName(_newName);

        if (source != null)
            _renameToken = document.GetMidiAssignments().RenameBinding(oldBindingId, source.GetStoredName());
    }

    public override void Revert(RackDocument document)
    {
        _connection.SetName(_oldName);
        document.GetMidiAssignments().UndoRename(_renameToken);
    }
}
