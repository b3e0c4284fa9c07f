/// <summary>
/// Command ids, file extensions and labels shared by the set list editor, the rack editor and the
/// plug-in library. The command ids are the ones the [Command] handlers are declared with.
/// </summary>
internal static class Constants
{
    public const string CMD_INCREMENT_FINE = "edit.incrementFine";
    public const string CMD_DECREMENT_FINE = "edit.decrementFine";
    public const string CMD_INCREMENT_COARSE = "edit.incrementCoarse";
    public const string CMD_DECREMENT_COARSE = "edit.decrementCoarse";
    public const string CMD_ADD_BREAK_TO_END_OF_SETLIST = "file.addBreakToEndOfSetList";
    public const string CMD_SHOW_SONGS_PAGE = "view.songs";

    // Songs and set lists are saved with the extensions their save dialogs check for
    // (DocumentRegistry.SaveDocumentAs and the set list export dialog).
    public static readonly string CANTABILE_SONG_EXTENSION = StringTable2.cca(-1952135919);
    public static readonly string SETLIST_EXTENSION = StringTable2.cca(-1952088339);

    // A rack file dialog filter and the suffix a rack file name must end with.
    public const string RackFileExtension = "*.cantabilerack";
    public const string RackFileSuffix = ".cantabilerack";

    public const string VERIFY_SETLIST_EXPORT_EXTENSION = ".txt";
    public const string PRINTABLESETLIST_EXPORT_EXTENSION = ".html";
    public const string DEFAULT_SETLIST_TEMPLATE_FOLDER = "Templates/SetList.html";

    public const string SETLIST_ENTITY_CLIPBOARD_FORMAT = "Cantabile.SetListEntities";

    // Plug-in platform names, as AudioDeviceInfo.Platform holds them.
    public const string PLATFORM_CURRENT_64 = "x64";
    public const string PLATFORM_CURRENT_32 = "x86";

    public const string SourceLabel_Editor = "Editor";
}
