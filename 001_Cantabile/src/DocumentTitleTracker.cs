/*
 * Keeps the host's current song attached while the route runs, and posts a message to clients when
 * the active document switches, when the song's name changes or when its current state changes.
 * OnBeforeInvoke and OnFinished add and remove the document-switch handler, while OnEnter and
 * OnExit only attach and detach the song. GetTitle, served at "/", returns the same file-name and
 * state pair as the switch message.
 */
using System.IO;

/// <summary>
/// Reports the current song's file name and state to clients
/// </summary>
internal sealed class DocumentTitleTracker : RouteHandler
{
    SongProject song;

    public DocumentTitleTracker()
    {
    }

    public override void OnBeforeInvoke()
    {
        HostController.GetInstance().AddDocumentSwitchedHandler(OnDocumentSwitched);
        AttachSong(HostController.GetInstance().GetCurrentSong());
        base.OnBeforeInvoke();
    }

    public override void OnFinished()
    {
        AttachSong(null);
        HostController.GetInstance().RemoveDocumentSwitchedHandler(OnDocumentSwitched);
        base.OnFinished();
    }

    protected override void OnEnter()
    {
        AttachSong(HostController.GetInstance().GetCurrentSong());
    }

    protected override void OnExit()
    {
        AttachSong(null);
    }

    object GetState()
    {
        // With no song attached the state is null. Otherwise a file path ending in "Intro.song"
        // gives the name "Intro", and a missing path or state gives null in that slot.
        if (song == null)
            return null;

        return new StatePair<string, string>(
            song.GetFilePath() == null ? null : Path.GetFileNameWithoutExtension(song.GetFilePath()),
            song?.GetCurrentState()?.GetName());
    }

    void AttachSong(SongProject newSong)
    {
        // The old song is unsubscribed first, so events from more than one song never reach this
        // handler.
        if (song != null)
        {
            song.UnsubscribeNameChanged(OnNameChanged);
            song.UnsubscribeCurrentStateChanged(OnCurrentStateChanged);
        }

        song = newSong;

        if (song != null)
        {
            song.SubscribeNameChanged(OnNameChanged);
            song.SubscribeCurrentStateChanged(OnCurrentStateChanged);
        }
    }

    void OnDocumentSwitched(SongProject document)
    {
        AttachSong(HostController.GetInstance().GetCurrentSong());
        PostMessage(StringTable2.cca(-1952125642), GetState());
    }

    void OnNameChanged()
    {
        PostMessage(StringTable2.cca(-1952125186),
            new SingleValueKey<string>(song.GetFilePath() == null ? null : Path.GetFileNameWithoutExtension(song.GetFilePath())));
    }

    void OnCurrentStateChanged(Scene scene)
    {
        PostMessage(StringTable2.cca(-1952125664), new StateHolder<string>(song?.GetCurrentState()?.GetName()));
    }

    [SettingsException]
    [SerializedName("/")]
    object GetTitle()
    {
        return GetState();
    }
}
