using System.Runtime.InteropServices;

/// <summary>
/// One entry of the transport's time signature table: the tick it starts at (startTick) and the two
/// factors whose product is its span in ticks (beatsPerBar * ticksPerBeat).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TickStep
{
    public long startTick;
    public int beatsPerBar;
    public int ticksPerBeat;

    // Beats in one bar of this entry (beatsPerBar) and ticks in one beat (ticksPerBeat)
    public int BeatsPerBar => beatsPerBar;
    public int TicksPerBeat => ticksPerBeat;
}
