/// <summary>
/// Remote routes for the states of the current song: follows song switches and pushes the
/// state changes of whichever song is current.
/// </summary>
internal sealed class ViewRouteHandler : StateSetRemoteService
{
    public override void OnBeforeInvoke()
    {
        HostController.GetInstance().AddDocumentSwitchedHandler(OnDocumentSwitched);
        Attach(HostController.GetInstance().GetCurrentSong(), true);
        base.OnBeforeInvoke();
    }

    public override void OnFinished()
    {
        Attach(null, false);
        HostController.GetInstance().RemoveDocumentSwitchedHandler(OnDocumentSwitched);
        base.OnFinished();
    }

    protected override void OnEnter()
    {
        Attach(HostController.GetInstance().GetCurrentSong(), true);
    }

    protected override void OnExit()
    {
        Attach(null, false);
    }

    void OnDocumentSwitched(SongProject song)
    {
        Attach(HostController.GetInstance().GetCurrentSong(), true);
        PushStates();
    }
}
