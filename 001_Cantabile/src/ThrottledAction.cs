/*
 * Wraps an action so that Trigger runs it at once when the interval since its last start has
 * passed. Otherwise Trigger schedules a single timer for the remaining time. Triggers that arrive
 * while that timer is pending are dropped, because the pending run covers them. Dispose cancels
 * any pending run.
 */
using GuiKit;
using System;

// Runs an action no more often than a given interval
internal sealed class ThrottledAction : IDisposable
{
    public ThrottledAction(Action dispatch, double interval)
    {
        _dispatch = dispatch;
        _interval = interval;
        // Starting from now means a Trigger right after construction is delayed by a full
        // interval.
        _lastStart = Timer.TimeStamp;
    }

    public void Dispose()
    {
        if (_timer!=null)
        {
            _timer.Dispose();
            _timer=null;
        }

        _dispatch = null;
    }

    public void Trigger()
    {
        // Busy?
        if (_timer!=null)
            return;

        double tsNow = Timer.TimeStamp;
        // Example: interval 0.5, last start 10.0, a trigger at 10.2 schedules the run 0.3 later.
        if (tsNow < _lastStart + _interval)
        {
            // Throttled, schedule later
            _timer = Timer.OneShot(_lastStart + _interval -tsNow, delegate
            {
                _timer.Dispose();
                _timer = null;
                _lastStart = Timer.TimeStamp;
                _dispatch();
            });
        }
        else
        {
            // Run now
            _lastStart = tsNow;
            _dispatch();
        }
    }

    private Action _dispatch;
    private double _interval;
    private double _lastStart;
    private Timer _timer;
}
