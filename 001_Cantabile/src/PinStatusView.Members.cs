using System;

// Recorded activity of the device pin. The engine stand-in keeps no recording of a pin's signal,
// so there are no peaks: the queries answer with empty (silent) data.
sealed partial class PinStatusView
{
    // Interleaved sample peaks (GetChannelIndex() values per sample) for the range
    public float[] GetPeakData(long from, long to)
    {
        return new float[0];
    }

    // One min/max pair per bucket of itemsPerBucket samples, starting at from
    public FloatRange[] GetPeakEnvelope(long from, int itemsPerBucket, int count)
    {
        return new FloatRange[Math.Max(count, 0)];
    }

    // MIDI activity blocks between the two times (ms)
    public SampleBlock[] GetHistogramData(long fromMs, long toMs)
    {
        return new SampleBlock[0];
    }
}
