/*
 * Publishes host information and audio-engine state. OnBeforeInvoke subscribes
 * OnEngineStateChanged to engine activity and OnFinished unsubscribes it, so state messages are
 * posted only between those two calls. GetInfo, serialized under the name "/", returns a
 * build-info record that also includes whether the engine is active.
 */
using System;

internal sealed class SettingsPublisher : RouteHandler
{
    public SettingsPublisher()
    {
    }

    public override void OnBeforeInvoke()
    {
        HostController.GetInstance().GetAudioEngine().AddActiveListener(new Action<bool>(OnEngineStateChanged));
        base.OnBeforeInvoke();
    }

    public override void OnFinished()
    {
        HostController.GetInstance().GetAudioEngine().RemoveActiveListener(new Action<bool>(OnEngineStateChanged));
        base.OnFinished();
    }

    protected override void OnEnter()
    {
    }

    protected override void OnExit()
    {
    }

    private void OnEngineStateChanged(bool active)
    {
        // The callback's argument is not used; the engine is queried again and its current
        // IsActive value is posted.
        PostMessage(Resources.Strings.SettingsPublisher.StateChangedMessage, new StateBox2<bool>(HostController.GetInstance().GetAudioEngine().IsActive()));
    }

    [SettingsException]
    [SerializedName("/")]
    private object GetInfo()
    {
        return new BuildInfo2<string, string, string, string, string, int, bool>(
            Resources.Strings.SettingsPublisher.InfoName,
            Resources.Strings.SettingsPublisher.InfoKind,
            AppInfo.GetFullVersion(),
            AppInfo.GetCopyright(),
            AppInfo.GetEditionName(),
            int.Parse(AppInfo.GetBuildNumber()),
            HostController.GetInstance().GetAudioEngine().IsActive());
    }
}
