/// <summary>
/// Tab controller that follows the host's current song. It attaches to that song at construction
/// and attaches again whenever the host reports a document switch, passing the switched song as the
/// second argument, which is null the first time. Its tab id is the fixed tabKey, and its caption
/// is localized.
/// </summary>
internal sealed class ProjectPanel : ControllerBase
{
    private HostController _workSpaceManager;

    public static string tabKey = "TabWebConsole";

    // Constructor
    public ProjectPanel(HostController host)
    {
        _workSpaceManager = host;

        // Listen for document changes
        _workSpaceManager.AddDocumentSwitchedHandler(OnWorkSpaceChanged);

        // Initial update
        AttachSource(_workSpaceManager.GetCurrentSong(), null);
    }

    protected override RackDocument CurrentSource()
    {
        return _workSpaceManager.GetCurrentSong();
    }

    // Tab id
    public override string PrimaryText()
    {
        return tabKey;
    }

    // Tab name
    public override string SecondaryText()
    {
        return Localizer.Localize(Strings.Desktop_WebConsoleTab);
    }

    private void OnWorkSpaceChanged(SongProject song)
    {
        AttachSource(_workSpaceManager.GetCurrentSong(), song);
    }
}
