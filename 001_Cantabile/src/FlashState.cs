public sealed partial class TempoFlashController
{
    /// <summary>
    /// What a tempo indicator shows: nothing, a beat or the first beat of a bar. Panels name the
    /// same states Off/Tick/TickLast and None/Upbeat/Downbeat.
    /// </summary>
    public enum FlashState
    {
        None = 0,
        Off = None,
        Beat = 1,
        Upbeat = Beat,
        Tick = Beat,
        Downbeat = 2,
        TickLast = Downbeat,
    }
}
