/*
 * TransportBridge relays host transport state, time signature and tempo as messages. While active,
 * it subscribes to engine and timeline events. Each handler compares the new reading with a cached
 * value and posts only when it changed. GetState returns a full snapshot and also resets the
 * caches. The play, pause and stop routes forward to the transport and do nothing when there is
 * none.
 */
using System;

sealed class TransportBridge : RouteHandler {
    Cantabile.Core.TransportState state;
    int tempo;
    /// <summary>
    /// Starting at -1 makes the first time-signature event post, even when there is no transport
    /// and the reading is zero.
    /// </summary>
    int numerator = -1;
    int denominator = -1;
    public TransportBridge() {
    }
    /// <summary>
    /// Subscribes all three handlers. OnFinished removes them using new delegates for the same
    /// methods.
    /// </summary>
    public override void OnBeforeInvoke() {
        HostController.GetInstance().GetAudioEngine().AddTransportChangedHandler(new Action(OnTransportStateChanged));
        HostController.GetInstance().GetAudioEngine().GetTimeline().AddTimeSignatureChanged(new Action(OnTimeSignatureChanged));
        HostController.GetInstance().GetAudioEngine().GetTimeline().AddTempoChanged(new Action(OnTempoChanged));
    }
    public override void OnFinished() {
        HostController.GetInstance().GetAudioEngine().RemoveTransportChangedHandler(new Action(OnTransportStateChanged));
        HostController.GetInstance().GetAudioEngine().GetTimeline().RemoveTimeSignatureChanged(new Action(OnTimeSignatureChanged));
        HostController.GetInstance().GetAudioEngine().GetTimeline().RemoveTempoChanged(new Action(OnTempoChanged));
    }
    /// <summary>
    /// The state name is sent in lower case, matching the form GetState returns.
    /// </summary>
    private void OnTransportStateChanged() {
        if (GetTransportState() != state) {
            state = GetTransportState();
            PostMessage(StringTable2.Get(-1952125566), new StateBox<string>(state.ToString().ToLowerInvariant()));
        }
    }
    /// <summary>
    /// With no transport, the default result is compared, so a drop to zeros is reported once.
    /// </summary>
    private void OnTimeSignatureChanged() {
        NativeResult a;
        a = default(NativeResult);
        if (HostController.GetInstance().GetAudioEngine().GetTransport() != null) {
            a = HostController.GetInstance().GetAudioEngine().GetTransport().GetTimeSignature();
        }

        if (a.Numerator != numerator || a.Denominator != denominator) {
            numerator = a.Numerator;
            denominator = a.Denominator;
            PostMessage(StringTable2.Get(-1952125521), new TimeSignature<int, int>(numerator, denominator));
        }
    }
    /// <summary>
    /// Tempo is rounded to a whole number before comparing, so 119.6 and 120.4 both become 120 and
    /// produce no message between them. tempo starts at 0, so a missing transport posts nothing at
    /// first.
    /// </summary>
    private void OnTempoChanged() {
        int a = 0;
        if (HostController.GetInstance().GetAudioEngine().GetTransport() != null) {
            a = (int)Math.Round(HostController.GetInstance().GetAudioEngine().GetTransport().GetTimeSignature().Tempo);
        }

        if (a != tempo) {
            tempo = a;
            PostMessage(StringTable2.Get(-1952124326), new ValueBox<int>(tempo));
        }
    }
    /// <summary>
    /// Reports Stopped when no transport exists.
    /// </summary>
    Cantabile.Core.TransportState GetTransportState() {
        HostTransport a = HostController.GetInstance().GetAudioEngine().GetTransport();
        if (a != null) {
            return a.GetTransportState();
        }

        return Cantabile.Core.TransportState.Stopped;
    }
    [SettingsException]
    [SerializedName("/")]
    private object GetState() {
        HostTransport a = HostController.GetInstance().GetAudioEngine().GetTransport();
        if (a == null) {
            return new SongStateSnapshot<string, int, int, int>(StringTable2.Get(-1952087440), 0, 0, 0);
        }

        NativeResult b = HostController.GetInstance().GetAudioEngine().GetTransport().GetTimeSignature();
        denominator = b.Denominator;
        numerator = b.Numerator;
        tempo = (int)Math.Round(b.Tempo);
        state = GetTransportState();
        return new SongStateSnapshot<string, int, int, int>(state.ToString().ToLowerInvariant(), numerator, denominator, tempo);
    }
    [PlaceholderItem]
    [SerializedName("/play")]
    private void Play() {
        HostController.GetInstance().GetAudioEngine().GetTransport()?.Play();
    }
    [SerializedName("/pause")]
    [PlaceholderItem]
    private void Pause() {
        HostController.GetInstance().GetAudioEngine().GetTransport()?.Stop();
    }
    [SerializedName("/stop")]
    [PlaceholderItem]
    private void Stop() {
        HostController.GetInstance().GetAudioEngine().GetTransport()?.Rewind();
    }
}
