/// <summary>
/// Playback mode of a hosted session (native argument 35); Unknown until one is set.
/// </summary>
public enum PlaybackMode
{
    Unknown = 0,
}
