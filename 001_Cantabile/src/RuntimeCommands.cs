/// <summary>
/// Command ids used in menus and compared in handlers; each matches a [Command] declaration.
/// </summary>
internal static class RuntimeCommands
{
    public const string CmdEditCut = "edit.cut";
    public const string CmdEditCopy = "edit.copy";
    public const string CmdEditDelete = "edit.delete";
    public const string CmdEditRename = "edit.rename";
    public const string CmdEditIncrementFine = "edit.incrementFine";
    public const string CmdEditDecrementFine = "edit.decrementFine";
    public const string CmdEditIncrementCoarse = "edit.incrementCoarse";
    public const string CmdEditDecrementCoarse = "edit.decrementCoarse";
    public const string CmdEditReassignProgramNumbers = "edit.reassignProgramNumbers";
    public const string CmdEditSortByName = "edit.sortByName";
    public const string CmdEditSortByProgramNumber = "edit.sortByProgramNumber";
    public const string CmdRackAllSetResetFlag = "state.allRacksSetReset";
    // Handled by the main window.
    public const string CmdTransportToggle = "transport.toggle";
    public const string CmdStatePlay = "state.play";
}
