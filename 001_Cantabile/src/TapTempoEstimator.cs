/// <summary>
/// Despite its name, __window holds the tempo in BPM, not seconds.
/// </summary>
internal sealed class TapTempoEstimator
{
    int __samples;
    double __lastTap;
    SmoothingFilter __average = new SmoothingFilter();

    public TapTempoEstimator()
    {
        __average.SetSmoothing(0.4398229733751062);
        __window = 120;    // 120 bpm default (0.5 secs)
    }

    public double GetBpm()
    {
        return __window;
    }

    public void SetBpm(double value)
    {
        __window = value;
        // Setting a tempo discards the current tap sequence.
        __samples = 0;
    }

    public bool HasEnoughTaps()
    {
        // At least two taps are needed to measure one interval.
        return __samples > 1;
    }

    public bool IsWithinTapWindow(double time)
    {
        // Only taps less than one second after the last one count as continuing.
        return __samples == 0 ? false : ((time - __lastTap) < 1);
    }

    public void RegisterTap(double time)
    {
        if (__samples == 0)
            __start = time;
        else if ((time - __lastTap) > 2)
        {
            // If we've more than 2 seconds since the last tap, then
            //  we expect the next tap to be the start of a new string
            //  of taps
            __start = time;
            // Reset to zero; the increment below makes this tap the first of the new run.
            __samples = 0;
        }

        if (__samples < 4)
        {
            // We've not got enough samples to determine the average tap time
            // so we go part way, using the average tap time since start
            if (__samples >= 1)
                __window = 60.0 / ((time - __start) / (__samples));
        }
        else if (__samples == 4)
        {
            // We now have enough samples to do an initial averaging of taps based
            // on total time between the first and last
            var bpm = (time - __start) / (__samples);
            // Despite its name, bpm here is seconds per beat, and the filter is seeded with it.
            __average.Initialize(time, bpm);
            __window = 60.0 / bpm;
        }
        else
        {
            // We now have enough samples to use our average
            __average.Update(time);
            // The trend is in seconds per beat, matching its seed.
            __window = 60.0 / __average.GetTrend();
        }
        __lastTap = time;
        __samples++;
    }

    double __window;
    double __start;

}
