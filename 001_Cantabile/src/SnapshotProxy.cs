/*
 * Wraps a source of sample records and can freeze it. While frozen, GetHistory returns a list
 * copied at Freeze time, and new records are not forwarded to sample handlers. Unfreezing drops
 * the copy and goes back to live data. State listeners are notified only on a real change of
 * state. Dispose detaches the proxy from the source's item notifications.
 */
using System;
using System.Linq;
using System.Collections.Generic;

internal sealed class SnapshotProxy : azc, IItemSource, IDisposable
{
    private bool _frozen;
    private IItemSource _source;
    private List<SamplingProfiler.SampleRecord> _snapshot;
    private event Action<SamplingProfiler.SampleRecord> ItemAdded;
    private event Action StateChanged;

    public SnapshotProxy(IItemSource source)
    {
        _source = source;
        // Because it subscribes here, records flow to handlers from construction until Dispose.
        _source.AddItemListener(OnItemAdded);
    }

    public IItemSource GetSource() => _source;

    private void OnItemAdded(SamplingProfiler.SampleRecord record)
    {
        // Records that arrive while frozen are dropped rather than queued, so handlers never see
        // them after Unfreeze.
        if (!_frozen)
            ItemAdded?.Invoke(record);
    }

    public void Freeze()
    {
        if (_frozen)
            return;
        _frozen = true;
        // ToList takes a copy, so later additions to the source stay out of the frozen history.
        _snapshot = _source.GetItems().ToList();
        StateChanged?.Invoke();
    }

    public void Unfreeze()
    {
        if (!_frozen)
            return;
        _frozen = false;
        _snapshot = null;
        StateChanged?.Invoke();
    }

    public bool IsFrozen() => _frozen;

    public IReadOnlyList<SamplingProfiler.SampleRecord> GetHistory()
    {
        if (!_frozen)
            return _source.GetItems();
        return _snapshot;
    }

    public long GetStartTimestamp() => _source.GetTimestamp();

    public long GetFrequency() => _source.GetRevision();

    public int GetProcessorCount() => _source.GetPriority();

    public void AddSampleHandler(Action<SamplingProfiler.SampleRecord> handler)
    {
        ItemAdded += handler;
    }

    public void RemoveSampleHandler(Action<SamplingProfiler.SampleRecord> handler)
    {
        ItemAdded -= handler;
    }

    public void AddStateListener(Action handler)
    {
        StateChanged += handler;
    }

    public void RemoveStateListener(Action handler)
    {
        StateChanged -= handler;
    }

    public void Dispose()
    {
        if (_source != null)
            _source.RemoveItemListener(OnItemAdded);
    }
}
