using System;
using System.Collections.Generic;

/// <summary>
/// Samples of the profiler: live (SamplingProfiler), loaded from a file (CompressedSongReader)
/// or frozen for display (SnapshotProxy). The sample handlers are told about each new sample.
/// </summary>
public interface IItemSource : IDisposable
{
    long GetStartTimestamp();
    long GetFrequency();
    int GetProcessorCount();
    IReadOnlyList<SamplingProfiler.SampleRecord> GetHistory();
    void AddSampleHandler(Action<SamplingProfiler.SampleRecord> handler);
    void RemoveSampleHandler(Action<SamplingProfiler.SampleRecord> handler);

    // The same members under the names other callers use
    IReadOnlyList<SamplingProfiler.SampleRecord> GetItems() => GetHistory();
    long GetTimestamp() => GetStartTimestamp();
    long GetRevision() => GetFrequency();
    int GetPriority() => GetProcessorCount();
    void AddItemListener(Action<SamplingProfiler.SampleRecord> handler) => AddSampleHandler(handler);
    void RemoveItemListener(Action<SamplingProfiler.SampleRecord> handler) => RemoveSampleHandler(handler);
}
