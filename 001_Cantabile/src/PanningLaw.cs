namespace Cantabile
{
    /// <summary>
    /// Gain curve used when a channel is panned between two speakers.
    /// </summary>
    public enum PanningLaw
    {
        Sine3dB,
        Sine6dB,
        Linear,
        CutTo25Pct,
        CutTo50Pct,
        CutTo75Pct,
        Linear2,
    }
}
