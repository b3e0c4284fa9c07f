using System.Runtime.InteropServices;

/// <summary>
/// One block of a MIDI activity histogram: a value (0..127) held from Start to End, in
/// milliseconds.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SampleBlock
{
    public long Start;
    public long End;
    public int Value;
}
