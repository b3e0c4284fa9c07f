using System.Runtime.InteropServices;

/// <summary>
/// One entry of the transport's time signature table: the tick it starts at (qrc) and the two
/// factors whose product is its span in ticks (qrf * qrd).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TickStep
{
    public long qrc;
    public int qrf;
    public int qrd;

    // Beats in one bar of this entry (qrf) and ticks in one beat (qrd)
    public int BeatsPerBar => qrf;
    public int TicksPerBeat => qrd;
}
