/*
 * Turns native profiling events into sample records of call timings, each covering about one
 * second. A background thread polls CoreInterop every 250 ms for a batch of raw events.
 * ProcessEvents starts a new record at the first CycleStart that comes more than 1000 ms after the
 * current record began, and a ScopeTracker for each context pointer builds a CallNode tree from
 * scope, named-frame and marker events. Finished records are posted to the SynchronizationContext
 * captured when capture starts, where OnSampleCompleted adds them to a bounded history and
 * notifies handlers. The static tables map native pointers to named targets and cached strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

public sealed class SamplingProfiler : IItemSource, IDisposable
{
    /// <summary>
    /// Supplies the display name and sort depth that GetNode copies onto a scope's CallNode.
    /// </summary>
    public interface INamedTarget
    {
        string GetName();
        int GetDepth();
    }

    public sealed class NamedTarget : INamedTarget
    {
        string _name;
        int _depth;

        public NamedTarget(string name, int depth)
        {
            _name = name;
            _depth = depth;
        }

        string INamedTarget.GetName() => _name;
        int INamedTarget.GetDepth() => _depth;
    }

    #region Static

    /// <summary>
    /// Holds weak references, so registering a target does not keep it alive; FindTarget removes
    /// entries whose targets have been collected.
    /// </summary>
    static Dictionary<IntPtr, WeakReference<INamedTarget>> s_targets = new Dictionary<IntPtr, WeakReference<INamedTarget>>();

    public static void RegisterTarget(IntPtr ptr, INamedTarget target)
    {
        lock (s_targets)
        {
            s_targets[ptr] = new WeakReference<INamedTarget>(target);
        }
    }

    public static void UnregisterTarget(IntPtr ptr)
    {
        lock (s_targets)
        {
            s_targets.Remove(ptr);
        }
    }

    /// <summary>
    /// Returns null both for an unknown pointer and for a collected target. In the collected case
    /// the stale entry is removed while the lock is still held.
    /// </summary>
    public static INamedTarget FindTarget(IntPtr ptr)
    {
        WeakReference<INamedTarget> reference;
        lock (s_targets)
        {
            if (!s_targets.TryGetValue(ptr, out reference))
                return null;

            if (!reference.TryGetTarget(out var target))
                s_targets.Remove(ptr);
            return target;
        }
    }

    #endregion

    #region Interop

    /// <summary>
    /// Caches strings by native pointer and never evicts them. A given pointer therefore always
    /// yields the same string instance, which the reference comparison in EnterNamedFrame depends
    /// on.
    /// </summary>
    static Dictionary<IntPtr, string> s_strings = new Dictionary<IntPtr, string>();

    static string GetString(IntPtr ptr)
    {
        if (ptr == IntPtr.Zero)
            return null;

        string result;
        if (s_strings.TryGetValue(ptr, out result))
            return result;

        // Reads a null-terminated UTF-16 string from native memory. This only happens on the first
        // lookup of each pointer.
        result = Marshal.PtrToStringUni(ptr);

        s_strings.Add(ptr, result);

        return result;
    }
    #endregion

    private AudioEngine _audioEngine;
    private int _processId;
    private int _threadId;
    private int _sessionId;
    private int _processorCount;
    private long _frequency;
    private long _startTimestamp;
    private ProductKeyData _lastUsage;
    private CacheStats _lastCpuTimes;
    private Thread _captureThread;
    private AutoResetEvent _stopEvent;
    private SampleRecord _currentSample;
    private ulong _sampleStartTicks;
    private uint _sampleStartTime;
    private ulong _cycleStartTicks;
    private SynchronizationContext _synchronizationContext;
    private ScopeTracker _currentTracker;
    /// <summary>
    /// Invoked on the captured context for every record that has a nonzero threadId, before the
    /// record is added to the history.
    /// </summary>
    public Action<SampleRecord> SampleCompleted;
    /// <summary>
    /// Invoked after each record is added to the history. AddSampleHandler and RemoveSampleHandler
    /// change it with compare-and-swap.
    /// </summary>
    private Action<SampleRecord> _historyChanged;
    private int _sampleRate = 1;
    private int _historyLimit = 300;
    /// <summary>
    /// One tracker per context pointer. It is cleared whenever capture starts or stops.
    /// </summary>
    private Dictionary<IntPtr, ScopeTracker> _trackers = new Dictionary<IntPtr, ScopeTracker>();
    /// <summary>
    /// Scope nodes of the current record, keyed by scope pointer. It is cleared at each record
    /// boundary, so every record gets fresh nodes.
    /// </summary>
    private Dictionary<IntPtr, CallNode> _nodes = new Dictionary<IntPtr, CallNode>();
    private List<SampleRecord> _history = new List<SampleRecord>();

    /// <summary>
    /// SetSampleRate runs UpdateRunState, so the capture thread can start inside this constructor,
    /// before the timestamp, frequency and processor count are read.
    /// </summary>
    public SamplingProfiler(AudioEngine audioEngine)
    {
        _audioEngine = audioEngine;
        SetSampleRate(1);
        CoreInterop.GetProfileTimeFactor(out _startTimestamp, out _frequency);
        _processorCount = CoreInterop.GetProfilerQueueSize();
    }

    public long GetStartTimestamp() => _startTimestamp;

    public long GetFrequency() => _frequency;

    public int GetProcessorCount() => _processorCount;

    #region Capture Control

    public int GetSampleRate() => _sampleRate;

    /// <summary>
    /// Passes the level to native code, then brings the capture thread into line with what
    /// IsProfilerRunning reports.
    /// </summary>
    public void SetSampleRate(int value)
    {
        _sampleRate = value;
        CoreInterop.SetProfileLevel(_sampleRate);
        UpdateRunState();
    }

    public int GetHistoryLimit() => _historyLimit;

    /// <summary>
    /// No trimming happens here; the new limit applies when OnSampleCompleted next adds a record.
    /// </summary>
    public void SetHistoryLimit(int value)
    {
        _historyLimit = value;
    }

    public bool IsRunning() => _stopEvent != null;

    /// <summary>
    /// Starts or stops the capture thread so that its existence matches the native running flag. It
    /// does nothing when the two already agree.
    /// </summary>
    internal void UpdateRunState()
    {
        bool shouldRun = CoreInterop.IsProfilerRunning();
        bool isRunning = _captureThread != null;
        if (shouldRun == isRunning)
            return;

        if (shouldRun)
        {
            // Start path: clears leftover state and takes fresh CPU and memory baselines, since
            // each record's deltas are measured against the previous readings.
            _currentSample = null;
            _currentTracker = null;
            _trackers.Clear();
            AudioEngine.GetCpuTimes(out _lastCpuTimes);
            AudioEngine.GetMemoryUsage(out _lastUsage);
            _processId = _audioEngine.GetHostPlugin().QuerySampleRate();
            _threadId = _audioEngine.GetHostPlugin().QueryBufferSize();
            _sessionId = _audioEngine.GetOutputIndex();
            // The context current on the calling thread is where OnSampleCompleted will run, so
            // the history is touched only on that thread.
            _synchronizationContext = SynchronizationContext.Current;
            DebugLog.Error(StringTable2.cca(-1952103016));
            _stopEvent = new AutoResetEvent(false);
            _captureThread = new Thread(CaptureEvents);
            _captureThread.Priority = ThreadPriority.Normal;
            _captureThread.Name = StringTable2.cca(-1952102991);
            _captureThread.Start();
            DebugLog.Error(StringTable2.cca(-1952101820));
            return;
        }

        // Stop path: Join blocks until CaptureEvents has drained its last batch and posted its
        // closing record. Only then are the event and the record cleared.
        DebugLog.Error(StringTable2.cca(-1952101766));
        _stopEvent.Set();
        _captureThread.Join();
        _captureThread = null;
        _stopEvent.Dispose();
        _stopEvent = null;
        _currentSample = null;
        _trackers.Clear();
        DebugLog.Error(StringTable2.cca(-1952062807));
    }

    /// <summary>
    /// Runs on the capture thread. WaitOne returns false on each 250 ms timeout, so the loop keeps
    /// polling until the stop event is set.
    /// </summary>
    unsafe void CaptureEvents(object state)
    {
        while (!_stopEvent.WaitOne(250))
        {
            int count;
            IntPtr data = CoreInterop.GetProfileData(out count);
            ProcessEvents((RawEvent*)(void*)data, count);
        }

        // After stopping, it posts an empty record with threadId 0. OnSampleCompleted skips
        // SampleCompleted for it and adds it to the history only when the history already has
        // entries, so it separates capture runs.
        var ev = new SampleRecord()
        {
            startTime = DateTime.Now,
            processId = 0,
            threadId = 0,
            sessionId = 0,
            Children = new List<CallNode>()
        };

        _synchronizationContext.Post(OnSampleCompleted, ev);
    }

    public void Dispose()
    {
    }

    #endregion

    /// <summary>
    /// Returns one CallNode per scope pointer within the current record. The first lookup takes its
    /// name and depth from the registered target, or a fixed name if none is registered. It needs a
    /// current record, which only a CycleStart creates.
    /// </summary>
    CallNode GetNode(IntPtr ptr)
    {
        CallNode node;
        if (_nodes.TryGetValue(ptr, out node))
            return node;

        node = new CallNode();
        var target = FindTarget(ptr);
        if (target != null)
        {
            node.Name = target.GetName();
            node.Depth = target.GetDepth();
        }
        else
        {
            node.Name = StringTable2.cca(-1952101869);
        }
        _nodes.Add(ptr, node);
        _currentSample.Children.Add(node);
        return node;
    }

    /// <summary>
    /// Creates trackers lazily. A new tracker gets its record at the next CycleStart, through
    /// SetSample.
    /// </summary>
    ScopeTracker GetTracker(IntPtr ptr)
    {
        ScopeTracker tracker;
        if (_trackers.TryGetValue(ptr, out tracker))
            return tracker;

        tracker = new ScopeTracker(this);
        _trackers.Add(ptr, tracker);
        return tracker;
    }

    /// <summary>
    /// Fills the two memory fields from the audio engine at the moment the record reaches the UI
    /// context.
    /// </summary>
    void OnSampleCompleted(object o)
    {
        var sample = (SampleRecord)o;
        sample.memoryBefore = _audioEngine.GetFirstIndex();
        sample.memoryAfter = _audioEngine.GetLastIndex();
        if (sample.threadId != 0)
        {
            SampleCompleted?.Invoke(sample);
        }
        else if (_history.Count == 0)
        {
            return;
        }
        // Real records are always added; the threadId 0 closing record is added only when the
        // history is non-empty. Oldest entries are dropped until the count is within the limit,
        // for example 301 entries with limit 300 leaves 300.
        _history.Add(sample);

        while (_history.Count > GetHistoryLimit())
            _history.RemoveAt(0);

        _historyChanged?.Invoke(sample);
    }

    /// <summary>
    /// Retries until no other thread has replaced the delegate between the read and the exchange,
    /// so concurrent adds do not lose handlers.
    /// </summary>
    public void AddSampleHandler(Action<SampleRecord> handler)
    {
        Action<SampleRecord> current = _historyChanged;
        Action<SampleRecord> original;
        do
        {
            original = current;
            var combined = (Action<SampleRecord>)Delegate.Combine(original, handler);
            current = Interlocked.CompareExchange(ref _historyChanged, combined, original);
        } while (current != original);
    }

    public void RemoveSampleHandler(Action<SampleRecord> handler)
    {
        Action<SampleRecord> current = _historyChanged;
        Action<SampleRecord> original;
        do
        {
            original = current;
            var reduced = (Action<SampleRecord>)Delegate.Remove(original, handler);
            current = Interlocked.CompareExchange(ref _historyChanged, reduced, original);
        } while (current != original);
    }

    /// <summary>
    /// Returns the live list rather than a copy, so callers see later additions and trims.
    /// </summary>
    public IReadOnlyList<SampleRecord> GetHistory() => _history;

    /// <summary>
    /// Walks count contiguous RawEvent structs. Context and Depth events are handled even when no
    /// tracker has been selected yet; every other kind is ignored until a Context event picks a
    /// tracker.
    /// </summary>
    unsafe void ProcessEvents(RawEvent* p, int count)
    {
        for (; count > 0; p++, count--)
        {
            switch (p->Kind)
            {
                case EventKind.Context:
                    _currentTracker = GetTracker(p->Value);
                    continue;

                case EventKind.Depth:
                    {
                        // Depth only raises the current record's maxDepth. Events that arrive
                        // before the first record are dropped.
                        if (_currentSample == null)
                            continue;
                        int depth = p->Value.ToInt32();
                        if (depth > _currentSample.maxDepth)
                            _currentSample.maxDepth = depth;
                    }
                    continue;
            }

            if (_currentTracker == null)
                continue;

            switch (p->Kind)
            {
                case EventKind.CycleStart:
                    {
                        // Times are unsigned milliseconds, so the subtraction still works across a
                        // wrap. For example, a start of 4294967000 and a time of 200 give 496,
                        // which keeps the same record. A start of 5000 and a time of 6001 give
                        // 1001, which is over 1000 and so starts a new record.
                        uint time = (uint)p->Value.ToInt64();
                        uint now = AudioEngine.SystemTimeMS();
                        if (_currentSample == null || time - _sampleStartTime > 1000u)
                        {
                            if (_currentSample != null)
                            {
                                // The finished record's total spans from its first CycleStart to
                                // this one. Its children are sorted and given self nodes before it
                                // is posted, so the UI side receives it complete.
                                _currentSample.totalTicks = (uint)(p->Ticks - _sampleStartTicks);
                                _currentSample.SortAndFinish();
                                _synchronizationContext.Post(OnSampleCompleted, _currentSample);
                            }

                            _sampleStartTicks = p->Ticks;
                            _sampleStartTime = time;
                            // startTime is backdated by how far the event's millisecond time lags
                            // the current system time.
                            _currentSample = new SampleRecord()
                            {
                                startTime = DateTime.Now - TimeSpan.FromMilliseconds((double)(now - time)),
                                processId = _processId,
                                threadId = _threadId,
                                sessionId = _sessionId,
                                Children = new List<CallNode>()
                            };

                            ProductKeyData usage;
                            AudioEngine.GetMemoryUsage(out usage);
                            CacheStats cpuTimes;
                            AudioEngine.GetCpuTimes(out cpuTimes);
                            _currentSample.startState = usage;
                            // Both deltas are taken against the readings stored at the previous
                            // boundary (or at capture start), and those readings are then
                            // replaced.
                            _currentSample.durationStamp = usage.Checksum - _lastUsage.Checksum;
                            _currentSample.stackSnapshot = CacheStats.Subtract(_lastCpuTimes, cpuTimes);
                            _lastUsage = usage;
                            _lastCpuTimes = cpuTimes;
                            _nodes.Clear();
                        }

                        // Each cycle's length is measured from this tick to the next CycleEnd.
                        _cycleStartTicks = p->Ticks;
                        // Trackers that survive across samples are pointed at the new sample,
                        // and at a boundary they drop the frames still open in the old one.
                        foreach (var tracker in _trackers.Values)
                            tracker.SetSample(_currentSample);
                    }
                    break;

                case EventKind.CycleEnd:
                    if (_currentSample == null)
                        break;
                    // The record's own counters hold one sample per cycle, giving its count and
                    // its minimum, maximum and total cycle ticks.
                    _currentSample.AddSample((uint)(p->Ticks - _cycleStartTicks));
                    break;

                case EventKind.BeginScope:
                    _currentTracker.BeginFrame(p);
                    break;

                case EventKind.EndScope:
                    _currentTracker.EndFrame(p);
                    break;

                case EventKind.EnterFrame:
                    _currentTracker.EnterNamedFrame(p);
                    break;

                case EventKind.LeaveFrame:
                    _currentTracker.LeaveNamedFrame(p);
                    break;

                case EventKind.Marker:
                    _currentTracker.MarkFrame(p);
                    break;
            }
        }
    }

    /// <summary>
    /// One record per sampling period. Its Children are the scope nodes created by GetNode, and its
    /// own counters hold cycle timings.
    /// </summary>
    public sealed class SampleRecord : CallNode
    {
        public uint totalTicks;
        public DateTime startTime;
        public int processId;
        public int threadId;
        public int sessionId;
        public ProductKeyData startState;
        public CacheStats stackSnapshot;
        public uint durationStamp;
        public string label;
        public string detail;
        public int memoryBefore;
        public int memoryAfter;
        public int gcBefore;
        public int gcAfter;
        public int maxDepth;

        /// <summary>
        /// Orders scope nodes by Depth ascending, then by name, and then adds self nodes down each
        /// subtree. It is called once per record, when the record is closed.
        /// </summary>
        public void SortAndFinish()
        {
            Children.Sort((a, b) => a.Depth == b.Depth ? string.Compare(a.Name, b.Name) : a.Depth - b.Depth);
            foreach (var child in Children)
                child.AddSelfNode();
        }

        /// <summary>
        /// The field order must match Deserialize exactly, including gcAfter coming before
        /// gcBefore. Null label or detail is written as an empty string and reads back as empty,
        /// not null.
        /// </summary>
        public override void Serialize(BinaryWriter writer)
        {
            writer.Write(totalTicks);
            writer.Write(startTime.ToBinary());
            writer.Write(processId);
            writer.Write(threadId);
            writer.Write(sessionId);
            startState.Write(writer);
            stackSnapshot.Write(writer);
            writer.Write(durationStamp);
            writer.Write(label ?? string.Empty);
            writer.Write(detail ?? string.Empty);
            writer.Write(memoryBefore);
            writer.Write(memoryAfter);
            writer.Write(gcAfter);
            writer.Write(gcBefore);
            writer.Write(maxDepth);
            base.Serialize(writer);
        }

        public override void Deserialize(BinaryReader reader, int version)
        {
            totalTicks = reader.ReadUInt32();
            startTime = DateTime.FromBinary(reader.ReadInt64());
            processId = reader.ReadInt32();
            threadId = reader.ReadInt32();
            sessionId = reader.ReadInt32();
            startState.Read(reader, version);
            stackSnapshot.Read(reader, version);
            durationStamp = reader.ReadUInt32();
            label = reader.ReadString();
            detail = reader.ReadString();
            memoryBefore = reader.ReadInt32();
            memoryAfter = reader.ReadInt32();
            gcAfter = reader.ReadInt32();
            gcBefore = reader.ReadInt32();
            maxDepth = reader.ReadInt32();
            base.Deserialize(reader, version);
        }
    }

    /// <summary>
    /// Rebuilds the nesting of frames for one context. The current frame is kept outside a stack of
    /// enclosing frames, and the bottom of the stack is null.
    /// </summary>
    private sealed class ScopeTracker
    {
        private SamplingProfiler _profiler;
        private SampleRecord _sample;
        private Frame _current;
        private Stack<Frame> _stack = new Stack<Frame>();

        public ScopeTracker(SamplingProfiler profiler)
        {
            _profiler = profiler;
        }

        /// <summary>
        /// Switching records clears the open frames; calling again with the same record keeps them.
        /// </summary>
        public void SetSample(SampleRecord sample)
        {
            // Frames still open at a sample boundary hold nodes of the record just posted to the
            // UI thread, so they are dropped rather than finished in it.
            if (_sample != null && _sample != sample)
            {
                _current = null;
                _stack.Clear();
            }
            _sample = sample;
        }

        /// <summary>
        /// Scope frames can start at the top level. The null current frame is pushed, so closing
        /// the outermost scope restores null.
        /// </summary>
        public unsafe void BeginFrame(RawEvent* e)
        {
            _stack.Push(_current);
            _current = new Frame()
            {
                startTime = e->Ticks,
                node = _profiler.GetNode(e->Value),
                isMarker = false,
                isScope = true,
                childIndex = 0
            };
        }

        /// <summary>
        /// An open marker is closed first. Then the frame only closes if it is a scope frame, which
        /// means EndScope never closes a named frame.
        /// </summary>
        public unsafe void EndFrame(RawEvent* e)
        {
            if (_current == null)
                return;
            if (_current.isMarker)
                PopFrame(e);
            if (!_current.isScope)
                return;
            _current.node.AddSample((uint)(e->Ticks - _current.startTime));
            _current = _stack.Pop();
        }

        /// <summary>
        /// Named frames only open inside an existing frame and become children of that frame's
        /// node.
        /// </summary>
        public unsafe void EnterNamedFrame(RawEvent* e)
        {
            if (_current == null)
                return;

            string name = GetString(e->Name);
            CallNode child = null;
            if (_current.node.Children == null)
            {
                _current.node.Children = new List<CallNode>();
            }
            else
            {
                // The search starts at this frame's childIndex and stops at a match without
                // advancing past it, so matching picks up from the last matched child rather than
                // from the start.
                for (; _current.childIndex < _current.node.Children.Count; _current.childIndex++)
                {
                    // Reference comparison works because GetString returns one instance per native
                    // pointer.
                    if (ReferenceEquals(_current.node.Children[_current.childIndex].Name, name))
                    {
                        child = _current.node.Children[_current.childIndex];
                        break;
                    }
                }
            }

            if (child == null)
            {
                child = new CallNode() { Name = name };
                _current.node.Children.Add(child);
            }

            _stack.Push(_current);
            _current = new Frame()
            {
                node = child,
                startTime = e->Ticks,
                isScope = false,
                isMarker = false,
                childIndex = 0
            };
        }

        /// <summary>
        /// After closing any open marker, it closes only a plain named frame. Scope frames and
        /// markers are left alone.
        /// </summary>
        public unsafe void LeaveNamedFrame(RawEvent* e)
        {
            if (_current == null)
                return;
            if (_current.isMarker)
                PopFrame(e);
            if (_current.isScope || _current.isMarker)
                return;
            _current.node.AddSample((uint)(e->Ticks - _current.startTime));
            _current = _stack.Pop();
        }

        /// <summary>
        /// A marker stays open until the next marker, EndScope or LeaveFrame. Each new marker first
        /// records the previous one.
        /// </summary>
        public unsafe void MarkFrame(RawEvent* e)
        {
            if (_current == null)
                return;
            if (_current.isMarker)
                PopFrame(e);
            EnterNamedFrame(e);
            _current.isMarker = true;
        }

        /// <summary>
        /// Adds the elapsed ticks to the frame's node and makes the enclosing frame current again.
        /// </summary>
        private unsafe void PopFrame(RawEvent* e)
        {
            _current.node.AddSample((uint)(e->Ticks - _current.startTime));
            _current = _stack.Pop();
        }

        /// <summary>
        /// childIndex is the cursor for ordered child matching and starts at 0 for each new frame.
        /// </summary>
        internal sealed class Frame
        {
            public ulong startTime;
            public CallNode node;
            public bool isMarker;
            public bool isScope;
            public int childIndex;
        }
    }

    /// <summary>
    /// Timing statistics for one call site, with ticks in the native profiler's units and optional
    /// child nodes.
    /// </summary>
    public class CallNode
    {
        public string Name;
        public int Depth;
        public uint Count;
        public uint TotalTicks;
        public uint MinTicks;
        public uint MaxTicks;
        public List<CallNode> Children;

        public virtual void Serialize(BinaryWriter writer)
        {
            writer.Write(Name ?? string.Empty);
            writer.Write(Depth);
            writer.Write(Count);
            writer.Write(TotalTicks);
            writer.Write(MinTicks);
            writer.Write(MaxTicks);
            if (Children == null)
            {
                writer.Write(0);
                return;
            }
            writer.Write(Children.Count);
            foreach (var child in Children)
                child.Serialize(writer);
        }

        /// <summary>
        /// A stored child count of zero leaves Children null, so an empty list read back becomes
        /// null.
        /// </summary>
        public virtual void Deserialize(BinaryReader reader, int version)
        {
            Name = reader.ReadString();
            Depth = reader.ReadInt32();
            Count = reader.ReadUInt32();
            TotalTicks = reader.ReadUInt32();
            MinTicks = reader.ReadUInt32();
            MaxTicks = reader.ReadUInt32();
            int childCount = reader.ReadInt32();
            if (childCount > 0)
            {
                Children = new List<CallNode>();
                for (int i = 0; i < childCount; i++)
                {
                    var child = new CallNode();
                    child.Deserialize(reader, version);
                    Children.Add(child);
                }
            }
        }

        /// <summary>
        /// Count 1 forces both bounds, since MinTicks starts at 0. For example, ticks 50 then 30
        /// give min 30 and max 50.
        /// </summary>
        public void AddSample(uint ticks)
        {
            Count++;
            TotalTicks += ticks;
            if (ticks < MinTicks || Count == 1u)
                MinTicks = ticks;
            if (ticks > MaxTicks || Count == 1u)
                MaxTicks = ticks;
        }

        /// <summary>
        /// Integer division truncates: a total of 10 over 3 samples gives 3. A node with no samples
        /// gives 0.
        /// </summary>
        public uint GetAverageTicks()
        {
            if (Count != 0u)
                return TotalTicks / Count;
            return 0u;
        }

        public override string ToString()
        {
            return string.Format(StringTable2.cca(-1952103130), new object[] { Name, Count, GetAverageTicks(), MinTicks, MaxTicks });
        }

        /// <summary>
        /// Recurses first, then appends a node holding this node's ticks minus the sum of its
        /// children's ticks, floored at zero. For example, a total of 100 with children totalling
        /// 30 and 50 gives a self total of 20.
        /// </summary>
        public void AddSelfNode()
        {
            if (Children == null || Children.Count == 0)
                return;

            uint total = 0u;
            uint min = 0u;
            uint max = 0u;
            foreach (var child in Children)
            {
                child.AddSelfNode();
                total += child.TotalTicks;
                max += child.MaxTicks;
                min += child.MinTicks;
            }

            // Minimum and maximum are reduced by the sums of the children's minimums and maximums
            // in the same way. Count is copied from the parent.
            var self = new CallNode()
            {
                Name = StringTable2.cca(-1952102934),
                MaxTicks = MaxTicks > max ? MaxTicks - max : 0u,
                MinTicks = MinTicks > min ? MinTicks - min : 0u,
                TotalTicks = TotalTicks > total ? TotalTicks - total : 0u,
                Count = Count
            };
            // It is appended after the loop, so it is not part of the sums. Since it has no
            // children, the recursion does not visit it.
            Children.Add(self);
        }
    }
}
