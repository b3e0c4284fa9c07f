/// <summary>
/// Wraps a native audio host in AudioEngine, whose setters cache each value in a field and forward
/// it through MakeArgument, while getters return the cached copy. An isOpen flag, set by Open and
/// cleared by Close, blocks some reconfiguration while the engine is open, and both calls then
/// update the profiler's run state. Native ready and update callbacks reach managed code through
/// two held delegates, which fan out to handler lists changed by lock-free compare-exchange loops.
/// Around it sit small helpers: an immutable equatable pair, a unary expression filter node, a
/// handle that records an attached object, a key-to-subscriber table that reports when it gains its
/// first or loses its last subscriber, a binding source with no aliases or index levels, and a loop
/// region record.
/// </summary>
internal sealed class StatePair<T0, T1> {
    [global::System.Diagnostics.DebuggerHiddenAttribute]
    public StatePair(T0 name, T1 currentState) {
        this.name = name;
        this.state = currentState;
    }
    public T0 Name {
        get {
            return this.name;
        }
    }
    public T1 currentState {
        get {
            return this.state;
        }
    }
    [global::System.Diagnostics.DebuggerHiddenAttribute]
    public override bool Equals(object other) {
        // Equality needs the other object to be exactly this closed generic type, with equal name
        // and state under each type's default comparer; a null or differently typed argument gives
        // false.
        var pair = other as StatePair<T0, T1>;
        return pair != null && global::System.Collections.Generic.EqualityComparer<T0>.Default.Equals(this.name, pair.name) && global::System.Collections.Generic.EqualityComparer<T1>.Default.Equals(this.state, pair.state);
    }
    [global::System.Diagnostics.DebuggerHiddenAttribute]
    public override int GetHashCode() {
        // Mixes both components' default hashes so that pairs equal under Equals hash alike;
        // because the first hash is multiplied before the second is added, swapping name and state
        // generally changes the result.
        return (650224007 + global::System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(this.name)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(this.state);
    }
    [global::System.Diagnostics.DebuggerHiddenAttribute]
    public override string ToString() {
        // A null name or state is passed as a null argument, which string.Format renders as empty
        // text.
        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, StringTable2.cca(-1952071536), new object[] { this.name?.ToString(), this.state?.ToString() });
    }
    [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T0 name;
    [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T1 state;
}
public sealed class AudioEngine : NativeObject, AudioNode {
    public static uint ClockEpoch;
    /// <summary>
    /// Set only by Open and cleared by Close; while it is true, EnsureNotOpen, OpenDevice, IsReady
    /// and Open all throw.
    /// </summary>
    private bool isOpen;
    private bool isEnabled;
    private int outputIndex;
    private AudioSession hostPlugin;
    private nint windowHandle;
    private int priorityLevel;
    /// <summary>
    /// Kept for GetSourceProvider; the native side receives only the provider's handle.
    /// </summary>
    private AudioNode sourceProvider;
    private SelectableItemList routeNode;
    private global::Cantabile.Core.MultiProcessorMode multiProcessorMode;
    private string primaryName;
    private string secondaryName;
    private global::System.Action preProcessCallback;
    private global::System.Action postProcessCallback;
    private global::System.Action readyHandlers;
    /// <summary>
    /// Seconds of audio per buffer, buffer size divided by sample rate; it is computed in Open,
    /// reset to zero in Close, and used as the divisor in ToPercent.
    /// </summary>
    private double totalCapacity;
    private global::System.Action updateHandlers;
    private SamplingProfiler.NamedTarget profilerTarget;
    private SamplingProfiler profiler;
    /// <summary>
    /// The ready and update delegates are kept in fields after being given to MakeArgument, so they
    /// stay reachable for as long as the engine is.
    /// </summary>
    private global::System.Action readyCallback;
    private global::System.Action updateCallback;
    private global::Cantabile.Core.AudioPeaksSaveMode peaksSaveMode = global::Cantabile.Core.AudioPeaksSaveMode.InTempFolder;
    private global::Cantabile.Core.SrcQuality srcQuality = global::Cantabile.Core.SrcQuality.Good;
    private float masterGain = 1F;
    /// <summary>
    /// Shared by all engines; SetPagingMode writes it even when the native call is skipped.
    /// </summary>
    private static global::Cantabile.Core.PagingThreadMode pagingMode;
    private string statusText;
    /// <summary>
    /// Builds the native host object, registers the ready and update callbacks, then registers a
    /// profiler target under a localized name; the profiler is created first because its
    /// constructor takes this engine.
    /// </summary>
    public AudioEngine() : base(CoreInterop.Interop_Construct(HandleKind.AudioHost, global::System.IntPtr.Zero)) {
        this.profiler = new SamplingProfiler(this);
        // The lambda reads updateHandlers at each call rather than capturing its value, so
        // handlers added or removed later are seen.
        this.updateCallback = new global::System.Action(() => {
            updateHandlers?.Invoke();
            return;
        }
        );
        this.readyCallback = new global::System.Action(this.OnReady);
        base.MakeArgument(30, this.readyCallback);
        base.MakeArgument(29, this.updateCallback);
        this.profilerTarget = new SamplingProfiler.NamedTarget(Localizer.Localize(StringTable2.cca(-1952076796)), -99);
        SamplingProfiler.RegisterTarget(base.MakeArgument(32), this.profilerTarget);
    }
    public override void Dispose() {
        // The host plugin is cleared through its setter before the base disposal runs, so the null
        // is also forwarded unless the plugin was already null.
        this.SetHostPlugin(null);
        base.Dispose();
    }
    [global::System.Runtime.InteropServices.DllImport("CantabileCore", EntryPoint = "SystemTimeMS")]
    public static extern uint SystemTimeMS();
    [global::System.Runtime.InteropServices.DllImport("CantabileCore", EntryPoint = "SystemTimeUS")]
    public static extern long SystemTimeUS();
    public static void ReleaseObject(PluginDpiMode mode) {
        CoreInterop.SetPluginDpiMode(mode);
    }
    /// <summary>
    /// Like the other getters here, this returns the cached field rather than querying the native
    /// object.
    /// </summary>
    public bool GetEnabled() {
        return this.isEnabled;
    }
    public void SetEnabled(bool value) {
        // Throws while open. Without the edition flag, the assignment inside the skipped call
        // never runs, so isEnabled keeps its old value and nothing is forwarded.
        this.EnsureNotOpen();
        if (AppInfo.HasEdition(FeatureFlag.AllowUntrusted)) base.MakeArgument(4, (this.isEnabled = value));
    }
    public int GetOutputIndex() {
        return this.outputIndex;
    }
    public void SetOutputIndex(int value) {
        // The guard runs before the field changes, so a call made while open throws and leaves the
        // index as it was.
        this.EnsureNotOpen();
        this.outputIndex = value;
        base.MakeArgument(33, value);
    }
    public global::Cantabile.Core.AudioPeaksSaveMode GetPeaksSaveMode() {
        return this.peaksSaveMode;
    }
    public void SetPeaksSaveMode(global::Cantabile.Core.AudioPeaksSaveMode value) {
        // Stores the mode and forwards it as its integer value in one expression.
        base.MakeArgument(24, (int) ((this.peaksSaveMode = value)));
    }
    public AudioSession GetHostPlugin() {
        return this.hostPlugin;
    }
    public void SetHostPlugin(AudioSession value) {
        // Compares references, so assigning the current plugin again sends nothing to the native
        // side.
        if (this.hostPlugin != value) {
            this.hostPlugin = value;
            base.MakeArgument(5, this.hostPlugin);
        }
    }
    public nint GetWindowHandle() {
        return this.windowHandle;
    }
    public void SetWindowHandle(nint value) {
        this.windowHandle = value;
        base.MakeArgument(6, value);
    }
    public int GetPriorityLevel() {
        return this.priorityLevel;
    }
    public void SetPriorityLevel(int value) {
        this.priorityLevel = value;
        base.MakeArgument(7, value);
    }
    public static int GetCoreCount() {
        return CoreInterop.GetProcessorCoreCount();
    }
    public static int GetThreadCount() {
        return CoreInterop.GetProcessorVirtualCount();
    }
    public AudioNode GetSourceProvider() {
        return this.sourceProvider;
    }
    public void SetSourceProvider(AudioNode value) {
        this.sourceProvider = value;
        // A null provider is forwarded as a zero handle while the field becomes null.
        base.MakeArgument(8, value != null ? value.GetNativeHandle() : global::System.IntPtr.Zero);
    }
    public AudioNode AsProvider() {
        return this;
    }
    public SelectableItemList GetRouteNode() {
        return this.routeNode;
    }
    public void SetRouteNode(SelectableItemList value) {
        // Detaches from the old list before replacing it, so the old list's selection changes no
        // longer reach this engine.
        if (this.routeNode != null) {
            this.routeNode.RemoveSelectionChanged(this.OnRouteChanged);
        }
        this.routeNode = value;
        base.MakeArgument(9, value != null ? value.GetHandle() : global::System.IntPtr.Zero);
        // Fires once straight away, even when the new list is null, so handlers see the switch
        // without waiting for a selection change.
        this.OnRouteChanged();
        if (this.routeNode != null) {
            this.routeNode.AddSelectionChanged(this.OnRouteChanged);
        }
    }
    public global::Cantabile.Core.MultiProcessorMode GetMultiProcessorMode() {
        return this.multiProcessorMode;
    }
    public void SetMultiProcessorMode(global::Cantabile.Core.MultiProcessorMode value) {
        this.multiProcessorMode = value;
        base.MakeArgument(10, (int) value);
    }
    public global::Cantabile.Core.SrcQuality GetSrcQuality() {
        return this.srcQuality;
    }
    public void SetSrcQuality(global::Cantabile.Core.SrcQuality value) {
        this.srcQuality = value;
        base.MakeArgument(11, (int) value);
    }
    public string GetPrimaryName() {
        return this.primaryName;
    }
    public void SetPrimaryName(string value) {
        this.primaryName = value;
        base.MakeArgument(14, value);
    }
    public string GetSecondaryName() {
        return this.secondaryName;
    }
    public void SetSecondaryName(string value) {
        this.secondaryName = value;
        base.MakeArgument(13, value);
    }
    public float GetMasterGain() {
        return this.masterGain;
    }
    public void SetMasterGain(float value) {
        this.masterGain = value;
        base.MakeArgument(20, value);
    }
    public global::System.Action GetPreProcessCallback() {
        return this.preProcessCallback;
    }
    public void SetPreProcessCallback(global::System.Action value) {
        this.preProcessCallback = value;
        base.MakeArgument(21, value);
    }
    public global::System.Action GetPostProcessCallback() {
        return this.postProcessCallback;
    }
    public void SetPostProcessCallback(global::System.Action value) {
        this.postProcessCallback = value;
        base.MakeArgument(22, value);
    }
    public void Reset() {
        base.MakeArgument(23);
    }
    public void Flush() {
        base.MakeArgument(31);
    }
    public ActivityState GetInputPeaks() {
        // The native result is narrowed to int before the cast to the enum.
        return (ActivityState) (int)base.MakeArgument(15);
    }
    public ActivityState GetOutputPeaks() {
        return (ActivityState) (int)base.MakeArgument(16);
    }
    public double GetLoadPercent() {
        return base.GetDoubleOption(17, 0);
    }
    public double ToPercent(double value) {
        // With zero capacity, as after Close, this returns 0 instead of dividing by zero. With a
        // 512-sample buffer at 48000 Hz the capacity is about 0.010667 s, so an input of 0.005
        // gives 0.005 × 100 / 0.010667 ≈ 46.9.
        if (this.totalCapacity == 0d) {
            return 0d;
        }
        return value * 100d / this.totalCapacity;
    }
    public double GetTotalCapacity() {
        return this.totalCapacity;
    }
    public long GetElapsedTicks() {
        return base.GetLongOption(18, 0L);
    }
    public void Release() {
        base.MakeArgument(19);
    }
    public void EnsureNotOpen() {
        // Guard for settings that may change only while closed; SetEnabled and SetOutputIndex call
        // it before touching their field.
        if (this.isOpen) {
            throw new global::System.InvalidOperationException(StringTable2.cca(-1952076749));
        }
    }
    /// <summary>
    /// Refuses to run while open and throws with the native error message when the call returns
    /// zero; it never changes isOpen.
    /// </summary>
    public void OpenDevice() {
        if (this.isOpen) {
            throw new global::System.InvalidOperationException(StringTable2.cca(-1952076605));
        }
        if (base.MakeArgument(0) == global::System.IntPtr.Zero) throw new ProfilerException(CoreInterop.ErrorMessage());
    }
    /// <summary>
    /// Throws while open; otherwise it reports whether the native call returned a nonzero value.
    /// </summary>
    public bool IsReady() {
        if (this.isOpen) {
            throw new global::System.InvalidOperationException(StringTable2.cca(-1952076605));
        }
        return base.MakeArgument(1) != global::System.IntPtr.Zero;
    }
    /// <summary>
    /// Throws if already open. If the native open fails, isOpen stays false and the native error is
    /// thrown before capacity is computed or the profiler is updated.
    /// </summary>
    public void Open() {
        if (this.isOpen) {
            throw new global::System.InvalidOperationException(StringTable2.cca(-1952076605));
        }
        DebugLog.Error(StringTable2.cca(-1952076567));
        using (DebugLog.BeginScope()) {
            this.isOpen = base.MakeArgument(2) != global::System.IntPtr.Zero;
            if (!this.isOpen) {
                throw new ProfilerException(CoreInterop.ErrorMessage());
            }
            // Needs a host plugin. For example, 256 samples at 44100 Hz gives 256 / 44100 ≈ 0.0058
            // seconds.
            this.totalCapacity = (double) this.GetHostPlugin().QueryBufferSize() / (double) this.GetHostPlugin().QuerySampleRate();
        }
        // Runs after isOpen and capacity are set, outside the log scope.
        this.profiler.UpdateRunState();
        DebugLog.Error(StringTable2.cca(-1952076649));
    }
    public SamplingProfiler GetBufferManager() {
        return this.profiler;
    }
    /// <summary>
    /// Unlike Open, Close has no guard: it always sends the close call, clears isOpen and zeroes
    /// capacity, so ToPercent returns 0 until the next Open.
    /// </summary>
    public void Close() {
        DebugLog.Error(StringTable2.cca(-1952076670));
        using (DebugLog.BeginScope()) {
            base.MakeArgument(3);
            this.isOpen = false;
            this.totalCapacity = 0d;
        }
        this.profiler.UpdateRunState();
        DebugLog.Error(StringTable2.cca(-1952076632));
    }
    public void Commit() {
        base.MakeArgument(25);
    }
    public bool TryLoadPlugin(string path) {
        // True when the native call returns a nonzero value.
        return base.MakeArgument(26, path) != global::System.IntPtr.Zero;
    }
    nint AudioNode.GetNativeHandle() {
        return (System.IntPtr) base.MakeArgument(12);
    }
    int AudioNode.GetChannelCount() {
        // With no host plugin the engine reports zero channels; otherwise it reports the length of
        // the plugin's input channel array.
        if (this.GetHostPlugin() != null) {
            return this.GetHostPlugin().GetInputChannels().Length;
        }
        return 0;
    }
    public static global::Cantabile.Core.PagingThreadMode GetPagingMode() {
        return pagingMode;
    }
    public static void SetPagingMode(global::Cantabile.Core.PagingThreadMode value) {
        pagingMode = value;
        // The value is stored even when the edition lacks the feature, so GetPagingMode returns
        // the requested mode while the native call is skipped.
        if (AppInfo.HasEdition(FeatureFlag.SetMemoryPriority)) CoreInterop.SetPagingThreadMode(value);
    }
    public int GetFirstIndex() {
        // In a 64-bit process, ToInt32 throws OverflowException if the native value is outside the
        // Int32 range.
        return ((global::System.IntPtr) base.MakeArgument(27)).ToInt32();
    }
    public int GetLastIndex() {
        return ((global::System.IntPtr) base.MakeArgument(28)).ToInt32();
    }
    /// <summary>
    /// Lock-free add: the loop rereads the current delegate and retries whenever another thread
    /// replaced it between the read and the compare-exchange, so no concurrent registration is
    /// lost.
    /// </summary>
    public void AddReadyHandler(global::System.Action handler) {
        global::System.Action current = this.readyHandlers;
        global::System.Action original;
        do {
            original = current;
            global::System.Action combined = (global::System.Action) global::System.Delegate.Combine(original, handler);
            current = global::System.Threading.Interlocked.CompareExchange(ref this.readyHandlers, combined, original);
        }
        while ((object) current != (object) original);
    }
    /// <summary>
    /// Same retry loop as AddReadyHandler; removing a handler that is not present leaves the list
    /// unchanged.
    /// </summary>
    public void RemoveReadyHandler(global::System.Action handler) {
        global::System.Action current = this.readyHandlers;
        global::System.Action original;
        do {
            original = current;
            global::System.Action combined = (global::System.Action) global::System.Delegate.Remove(original, handler);
            current = global::System.Threading.Interlocked.CompareExchange(ref this.readyHandlers, combined, original);
        }
        while ((object) current != (object) original);
    }
    /// <summary>
    /// Same compare-exchange retry pattern as AddReadyHandler, applied to the update handlers.
    /// </summary>
    public void AddUpdateHandler(global::System.Action handler) {
        global::System.Action current = this.updateHandlers;
        global::System.Action original;
        do {
            original = current;
            global::System.Action combined = (global::System.Action) global::System.Delegate.Combine(original, handler);
            current = global::System.Threading.Interlocked.CompareExchange(ref this.updateHandlers, combined, original);
        }
        while ((object) current != (object) original);
    }
    /// <summary>
    /// Mirrors RemoveReadyHandler for the update handlers.
    /// </summary>
    public void RemoveUpdateHandler(global::System.Action handler) {
        global::System.Action current = this.updateHandlers;
        global::System.Action original;
        do {
            original = current;
            global::System.Action combined = (global::System.Action) global::System.Delegate.Remove(original, handler);
            current = global::System.Threading.Interlocked.CompareExchange(ref this.updateHandlers, combined, original);
        }
        while ((object) current != (object) original);
    }
    private void OnReady() {
        // A null list, meaning no handlers, invokes nothing.
        this.readyHandlers?.Invoke();
    }
    public string[] GetRegisteredNames() {
        // The callback appends each name to the collector's list, so the result holds the names
        // added by the time MakeArgument returns, in the order they arrived.
        var collector = new AudioEngine.ListCollector();
        collector.names = new global::System.Collections.Generic.List<string>();
        axd callback = new axd(collector.AddName);
        base.MakeArgument(34, callback);
        return collector.names.ToArray();
    }
    public string GetStatusText() {
        return this.statusText;
    }
    public void SetStatusText(string value) {
        this.statusText = value;
        base.MakeArgument(35, value);
    }
    public static ulong GetOsBuildNumber() {
        return CoreInterop.GetOsBuildNumber();
    }
    public static bool IsLegacySystem() {
        if (GuiKit.Platform.IsOSX) return true;
        if (AudioEngine.GetOsBuildNumber() >= 9200ul) return true;
        return false;
    }
    private void OnRouteChanged() {
        // A route change notifies the update handlers first, then the ready handlers.
        this.updateHandlers?.Invoke();
        this.readyHandlers?.Invoke();
    }
    [global::System.Runtime.InteropServices.DllImport("CantabileCore", EntryPoint = "GetMemoryUsage")]
    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.I1)]
    public static extern bool GetMemoryUsage(out ProductKeyData usage);
    [global::System.Runtime.InteropServices.DllImport("CantabileCore", EntryPoint = "GetCpuTimes")]
    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.I1)]
    public static extern bool GetCpuTimes(out CacheStats times);
    [global::System.Runtime.InteropServices.DllImport("CantabileCore", EntryPoint = "GetModulePlatform")]
    public static extern ToolKind GetModulePlatform([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string path);
    static AudioEngine() {
        // Runs once, before the first use of AudioEngine, so the JSON reader is registered before
        // any engine exists.
        MidiFilterItem.RegisterJsonReader();
    }
    private sealed class ListCollector {
        public global::System.Collections.Generic.List<string> names;
        public ListCollector() {
        }
        internal bool AddName(string name) {
            this.names.Add(name);
            // Returns true for every name.
            return true;
        }
    }
}
internal sealed class NullableConverter : ExpressionFilterBase {
    public BinaryOperator Condition;
    public ExpressionFilterBase Inner;
    public NullableConverter(StateLocator locator, BinaryOperator condition, ExpressionFilterBase inner) : base(locator) {
        this.Condition = condition;
        this.Inner = inner;
    }
    /// <summary>
    /// For logical operators, the inner operand is obtained through TryEvaluate instead of Evaluate
    /// before the unary operator is applied; every other operator uses Evaluate.
    /// </summary>
    public override object Evaluate(ContextStack context) {
        if (DynamicOperators2.IsLogicalOperator(this.Condition)) return DynamicOperators2.InvokeUnary(this.Condition, this.Inner.TryEvaluate(context));
        return DynamicOperators2.InvokeUnary(this.Condition, this.Inner.Evaluate(context));
    }
    internal override void WriteBody(int indent) {
        // Writes the operator at the current indent and the inner node one level deeper, so nested
        // filters print as an indented tree.
        IndentedWriter2.WriteIndented(indent, StringTable2.cca(-1951925077), new object[] { this.Condition.ToString() });
        this.Inner.WriteBody(indent + 1);
    }
}
public sealed class BindableHandle : NativeObject, IAttachable {
    private object owner;
    private object attached;
    public BindableHandle(object owner, nint handle) : base(handle) {
        this.owner = owner;
    }
    /// <summary>
    /// Records the target before the native call and returns that call's result; Detach only clears
    /// the record and makes no native call.
    /// </summary>
    nint IAttachable.Attach(object target) {
        this.attached = target;
        return base.MakeArgument(0);
    }
    void IAttachable.Detach() {
        this.attached = null;
    }
}
public sealed class SubscriptionTable {
    /// <summary>
    /// Raised only when the table goes from no subscribers at all to some, or back to none, not on
    /// every change.
    /// </summary>
    public global::System.Action StateChanged;
    /// <summary>
    /// Raised on every Notify, before the key's subscribers run and whether or not the key has any.
    /// </summary>
    public global::System.Action<int> KeyNotified;
    private global::System.Collections.Generic.Dictionary<int, global::System.Collections.Generic.List<ITriggerable>> subscriptions = new global::System.Collections.Generic.Dictionary<int, global::System.Collections.Generic.List<ITriggerable>>();
    public SubscriptionTable() {
    }
    public bool HasSubscribers() {
        // Counts only non-empty lists, because lists emptied by Unsubscribe stay in the
        // dictionary.
        return global::System.Linq.Enumerable.Any(this.subscriptions.Values, (global::System.Collections.Generic.List<ITriggerable> list) => list.Count > 0);
    }
    public void Subscribe(int key, ITriggerable target) {
        // Taken before the add, so StateChanged fires only for the first subscriber across all
        // keys; for example, adding to key 3 while key 1 already has a subscriber raises nothing.
        bool hadSubscribers = this.HasSubscribers();
        global::System.Collections.Generic.List<ITriggerable> list;
        if (!this.subscriptions.TryGetValue(key, out list)) {
            list = new global::System.Collections.Generic.List<ITriggerable>();
            this.subscriptions.Add(key, list);
        }
        // Duplicates are kept, so a target added twice is triggered twice per Notify.
        list.Add(target);
        if (!hadSubscribers && this.StateChanged != null) {
            this.StateChanged();
        }
    }
    public void Unsubscribe(int key, ITriggerable target) {
        bool hadSubscribers = this.HasSubscribers();
        global::System.Collections.Generic.List<ITriggerable> list;
        // An unknown key returns early without raising StateChanged.
        if (!this.subscriptions.TryGetValue(key, out list)) {
            return;
        }
        // Removes one occurrence; if the target is absent, the count does not change and nothing
        // is raised.
        list.Remove(target);
        // Fires only on the transition from some subscribers to none.
        if (this.StateChanged != null & hadSubscribers && !this.HasSubscribers()) {
            this.StateChanged();
        }
    }
    public void Notify(int key) {
        if (this.KeyNotified != null) {
            this.KeyNotified(key);
        }
        global::System.Collections.Generic.List<ITriggerable> list;
        if (!this.subscriptions.TryGetValue(key, out list)) {
            return;
        }
        // Triggers run in subscription order. A Trigger must not change this key's list during the
        // loop, because List enumeration throws when the list is modified.
        foreach (ITriggerable target in list) target.Trigger();
    }
}
/// <summary>
/// Resolves to itself for each lookup and reports no aliases or index levels; index, range and
/// value queries throw InvalidOperationException, and values set on it are ignored.
/// </summary>
internal sealed class ScriptDescriptor : IBindingSource, IBindingTarget, BindingSource {
    public ScriptDescriptor() {
    }
    global::System.Collections.Generic.IEnumerable<string> IBindingSource.GetBindingAliases() {
        yield break;
    }
    IBindingSource BindingSource.GetResolvedFrom() {
        return this;
    }
    string BindingSource.GetBindingDisplayName() {
        return Localizer.Localize(StringTable2.cca(-1952061897));
    }
    string IBindingSource.GetBindingDisplayName() {
        return Localizer.Localize(StringTable2.cca(-1952061897));
    }
    bool IBindingSource.__n7b1c92a38126d36a3ff79155() {
        return false;
    }
    bool IBindingSource.CanBindAsTarget() {
        return true;
    }
    string IBindingSource.GetStoredName() {
        return StringTable2.cca(-1952061731);
    }
    BindingSource IBindingSource.ResolveBindingPoints(int[] indices) {
        return this;
    }
    string IBindingSource.GetIndexValueText(int index, int subIndex) {
        throw new global::System.InvalidOperationException();
    }
    FloatRange IBindingTarget.GetBindingRange(int index) {
        throw new global::System.InvalidOperationException();
    }
    float IBindingTarget.GetBindingValue(int index) {
        throw new global::System.InvalidOperationException();
    }
    string BindingSource.GetPickerDescription(bool flag) {
        return Localizer.Localize(StringTable2.cca(-1952061759));
    }
    global::System.Collections.Generic.IEnumerable<BindingPoint> BindingSource.ListBindingPoints(bool ignored, bool includeHidden) {
        // The single point is listed only when hidden points are requested; otherwise the sequence
        // is empty.
        if (includeHidden) {
            yield return new BindingPoint(0, StringTable2.cca(-1952061933), Localizer.Localize(StringTable2.cca(-1952061951)), global::Cantabile.BindingPointKind.Variant, global::Cantabile.BindingPointParameterKind.Script);
        }
    }
    /// <summary>
    /// Zero levels means no index is valid, and GetIndexLevelName and GetIndexLevelValues throw for
    /// any index they are given.
    /// </summary>
    int IBindingSource.GetIndexLevelCount() {
        return 0;
    }
    string IBindingSource.GetIndexLevelName(int index) {
        throw new global::System.InvalidOperationException();
    }
    global::System.Collections.Generic.IEnumerable<int> IBindingSource.GetIndexLevelValues(int index) {
        throw new global::System.InvalidOperationException();
    }
    /// <summary>
    /// Ignores every value it is given.
    /// </summary>
    void IBindingTarget.SetBindingValue(int index, float value, uint time, int flags) {
    }
}
/// <summary>
/// Start positions default to 0, both end positions to -1, and the loop count to 0. Name, positions
/// and loop count can be set only inside the assembly, while the description has a public setter
/// and no ConfigurableAttribute.
/// </summary>
public sealed class LoopRegion {
    [ConfigurableAttribute("temporary")]
    public bool Temporary;
    [ConfigurableAttribute("name")]
    private string name;
    private string description;
    [ConfigurableAttribute("startPosition")]
    private long startPosition;
    [ConfigurableAttribute("endPosition")]
    private long endPosition = -1;
    [ConfigurableAttribute("viewStartPosition")]
    private long viewStartPosition;
    [ConfigurableAttribute("viewEndPosition")]
    private long viewEndPosition = -1;
    [ConfigurableAttribute("loopCount")]
    private int loopCount;
    public LoopRegion() {
    }
    public string GetName() {
        return this.name;
    }
    internal void SetName(string value) {
        this.name = value;
    }
    public string GetDescription() {
        return this.description;
    }
    public void SetDescription(string value) {
        this.description = value;
    }
    public long GetStartPosition() {
        return this.startPosition;
    }
    internal void SetStartPosition(long value) {
        this.startPosition = value;
    }
    public long GetEndPosition() {
        return this.endPosition;
    }
    internal void SetEndPosition(long value) {
        this.endPosition = value;
    }
    public long GetViewStartPosition() {
        return this.viewStartPosition;
    }
    internal void SetViewStartPosition(long value) {
        this.viewStartPosition = value;
    }
    public long GetViewEndPosition() {
        return this.viewEndPosition;
    }
    internal void SetViewEndPosition(long value) {
        this.viewEndPosition = value;
    }
    public int GetLoopCount() {
        return this.loopCount;
    }
    internal void SetLoopCount(int value) {
        this.loopCount = value;
    }
}
