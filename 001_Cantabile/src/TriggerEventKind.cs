namespace Cantabile.Triggers
{
    /// <summary>
    /// Saved by name (TriggerSlot parses it with Enum.Parse), so members must not be renamed.
    /// </summary>
    public enum TriggerEventKind
    {
        None,
        SongStart,
        SongStop,
        SongStateLoad,
        SongStateUnload,
        TransportPlay,
        TransportStop,
        TransportPause,
        TransportResume,
        TransportPlayOrResume,
        TransportStopOrPause,
        CustomEvent,
        RackStart,
        RackStop,
        RackStateLoad,
        RackStateUnload,
        Extended1,
        Extended2,
        Extended3,
        Extended4,
        Extended5,
        Extended6,
    }
}
