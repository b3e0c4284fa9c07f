using System.Runtime.InteropServices;

/// <summary>
/// Transport position and time signature, filled by the native transport. The lower-case names
/// are the same values under the names the beat indicators use: the beat within the bar is
/// (beats - beatsOffset) * beatsPerBar / 4, i.e. quarter notes from the bar start in units of
/// the denominator, and TimeSigNumerator is the number of beats in the bar.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeResult
{
    public double PpqPosition;
    public double BarStartPpq;
    public double Tempo;
    public long SamplePosition;
    public int TimeSigNumerator;
    public int TimeSigDenominator;
    public int BarNumber;

    public int Numerator => TimeSigNumerator;
    public int Denominator => TimeSigDenominator;
    public double tempo => Tempo;
    public double beats => PpqPosition;
    public double beatsOffset => BarStartPpq;
    public int beatsPerBar => TimeSigDenominator;
}
