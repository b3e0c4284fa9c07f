/*
 * Builds and runs the live audio signal path and keeps the profiler statistics, port lists and
 * metronome wiring that go with it. The constructor creates the engine, the expression host and
 * its variable provider, and registers OnAudioCallback so that per-block samples refresh the
 * statistics variables. RefreshAudioState polls the same statistics when the buffer manager is not
 * running. Start assembles the graphs, mixer, optional limiter, ports, clock buses and metronome
 * in a fixed order and calls Stop if any step throws. Stop tears the same pieces down and
 * tolerates a partly built state. Handlers for each event live in delegate fields that are updated
 * with a compare-and-swap loop.
 */
using Cantabile;
using Cantabile.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public sealed partial class MetronomeSettings : IDisposable, SamplingProfiler.INamedTarget
{
    // Activity
    int _activityCount;
    /// <summary>
    /// _activityCount counts nested EnterActivity calls; these listeners are told true when the
    /// count goes from 0 to 1 and false when it returns to 0.
    /// </summary>
    Action<bool> _activeListeners;

    // Statistics
    ProductKeyData _memoryUsage;
    /// <summary>
    /// Each statistic below keeps its last published value so that a refresh notifies a variable
    /// only when its value actually changes.
    /// </summary>
    uint _errorCount;
    double _cpuLoad;
    /// <summary>
    /// Previous CPU-times snapshot; RefreshAudioState subtracts it from a fresh reading to produce
    /// _cpuTimesDelta.
    /// </summary>
    CacheStats _cpuTimes;
    CacheStats _cpuTimesDelta;
    /// <summary>
    /// Both indexes start at -1, so the first refresh that reads any other value from the engine
    /// sends a notification.
    /// </summary>
    int _firstIndex = -1;
    int _lastIndex = -1;

    // Audio engine
    AudioEngine _engine;
    /// <summary>
    /// Stored as given; nothing in this class reads it except the property getter.
    /// </summary>
    MidiClockSensitivity _midiClockSensitivity;

    // Events
    Action _starting;
    Action _started;
    Action _stopping;
    Action _stopped;
    Action _runningChanged;
    bool _isRunning;

    // Signal path
    MeterNode _mainRoot;
    /// <summary>
    /// The constructor creates both roots and labels them, and they live as long as this object.
    /// Start and Stop only attach and detach their source nodes and containers.
    /// </summary>
    MeterNode _monitorRoot;
    Fader _limiter;
    MixerChannelGroup _mixer;
    /// <summary>
    /// Profiler targets handed to the main and monitor PluginChain instances that Start creates.
    /// </summary>
    SamplingProfiler.NamedTarget _mainTarget = new SamplingProfiler.NamedTarget(Localizer.Localize(StringTable2.Get(-1952118861)), -91);
    SamplingProfiler.NamedTarget _monitorTarget = new SamplingProfiler.NamedTarget(Localizer.Localize(StringTable2.Get(-1952119720)), -90);
    PluginChain _mainGraph;
    PluginChain _monitorGraph;
    Action _portsChanged;
    /// <summary>
    /// Clock buses keyed by device name, created lazily by GetOrCreateBusOutput. Stop disposes and
    /// clears them, so each Start rebuilds them.
    /// </summary>
    List<MidiSender> _buses = new List<MidiSender>();
    /// <summary>
    /// Clock output groups created lazily by GetOrCreateMidiPort; Stop disposes and clears them
    /// too.
    /// </summary>
    List<NativeWindowItem> _midiGroups = new List<NativeWindowItem>();
    MidiControllerOutput _midiRouter;
    /// <summary>
    /// Rebuilt from scratch on every ListDriverSpecs call.
    /// </summary>
    List<AudioDevice> _driverSpecs;

    // Default file for audio driver settings
    [Configurable("multiDriverConfigs")]
    public ObservableList2<AudioDriverSetup> MultiDriverConfigs = new ObservableList2<AudioDriverSetup>();

    // Input/Output port lists
    [Configurable("audioInputPorts")]
    public List<MidiRouterNode> AudioInputPorts = new List<MidiRouterNode>();
    /// <summary>
    /// Start scans all four port lists for duplicate names and attaches only their enabled entries.
    /// </summary>
    [Configurable("audioOutputPorts")]
    public List<MidiRoutingPlugin> AudioOutputPorts = new List<MidiRoutingPlugin>();
    [Configurable("midiInputPorts")]
    public List<MidiInputTrack> MidiInputPorts = new List<MidiInputTrack>();
    [Configurable("midiOutputPorts")]
    public List<MidiInputChannel> MidiOutputPorts = new List<MidiInputChannel>();

    /// <summary>
    /// Device names that get a clock bus or clock group during Start, and only when the MidiClock
    /// feature is present.
    /// </summary>
    [Configurable("midiInputClockDevices")]
    public List<string> MidiInputClockDevices = new List<string>();
    [Configurable("midiOutputClockDevices")]
    public List<string> MidiOutputClockDevices = new List<string>();

    // VST Path
    [Configurable("vstPluginPath")]
    string _vstPluginPath;

    /// <summary>
    /// Read only when Start decides whether to put a Fader between the mixer and the main root.
    /// </summary>
    bool _enableAudioLimiter;
    float _audioLimiterThreshold;

    /// <summary>
    /// Hidden values read only by GetDriverSettings. When a driver has no stored entry, they seed
    /// one and are then zeroed, so they apply at most once.
    /// </summary>
    [Configurable("sampleRate", IsHidden = true)]
    int _sampleRate;
    [Configurable("bufferSize", IsHidden = true)]
    int _bufferSize;

    bool _doublePrecisionAudio;
    AudioDevice _audioDriverSpec;

    /// <summary>
    /// Per-driver sample rate and buffer size, keyed by AudioDevice.FormatKey().
    /// </summary>
    [Configurable("audioDriverSettings")]
    Dictionary<string, AudioConfig> _audioDriverSettings = new Dictionary<string, AudioConfig>();

    // Meters
    MeterGroup _inputMeters = new MeterGroup();
    /// <summary>
    /// Filled after Start succeeds, from ports flagged IncludeInMasterIndicator, and reset at the
    /// end of Stop.
    /// </summary>
    MeterGroup _outputMeters = new MeterGroup();

    // Gains
    Action _masterOutputGainChanged;
    Action _masterInputGainChanged;
    float _masterOutputGain = 1f;
    /// <summary>
    /// Each gain is multiplied by its scale. The output pair goes to the mixer and output ports,
    /// and the input pair goes to the engine's master gain.
    /// </summary>
    float _outputGainScale = 1f;
    float _masterInputGain = 1f;
    float _inputGainScale = 1f;

    /// <summary>
    /// Created in the constructor. BeginBatch and EndBatch on it bracket each statistics update.
    /// </summary>
    ExpressionHost _timingProbe;
    BindingTemplate _perfMonitor;
    TimeVariableProvider _metricRegistry;
    Action<string, LogLevel> _log;

    // Metronome
    PluginWindow _metronome = new PluginWindow();
    /// <summary>
    /// The sound kind and the two sound names are applied to _metronome only when Start calls
    /// ApplyMetronomeSounds.
    /// </summary>
    MetronomeSoundsKind _metronomeSoundsKind;
    string _metronomeBeatSound;
    string _metronomeMeasureSound;

    [Configurable("metronomeSoundsGain")]
    public float SoundsGain;
    [Configurable("metronomeSoundsEnabled")]
    public bool SoundsEnabled = false;
    [Configurable("metronomeMeasureSoundsEnabled")]
    public bool MeasureSoundsEnabled = false;
    [Configurable("metronomePerSongSounds")]
    public bool Customized = false;

    Action _clockSourceChanged;
    Action _profilerChanged;
    Action _metronomeChanged;
    /// <summary>
    /// Transport selected in the current clock source. OnClockSourceSelectionChanged moves the
    /// metronome-changed handler from the old one to the new one.
    /// </summary>
    HostTransport _transport;

    /// <summary>
    /// The order matters: GetVariables must return the provider before RegisterProfilerVariables
    /// runs, and the engine and probe must exist before the callback is added and RefreshAudioState
    /// primes the statistics.
    /// </summary>
    public MetronomeSettings()
    {
        MeterNode mainRoot = new MeterNode();
        mainRoot.SetLabel(StringTable2.Get(-1952118886));
        _mainRoot = mainRoot;

        MeterNode monitorRoot = new MeterNode();
        monitorRoot.SetLabel(StringTable2.Get(-1952118906));
        _monitorRoot = monitorRoot;

        // Registers JSON types for port and device classes before any configuration that contains
        // ports can be read.
        MixerChannelBase.RegisterJsonTypes();
        MidiDeviceBase.RegisterJsonFactory();

        // The engine handle is registered with the profiler using this object as the named target.
        // GetName and GetDepth supply its label and depth.
        _engine = new AudioEngine();
        SamplingProfiler.RegisterTarget(_engine.GetHandle(), this);

        // Defaults: limiter on with threshold 0.8. Persisted configuration can change these later
        // through the Configurable properties.
        EnableAudioLimiter = true;
        AudioLimiterThreshold = 0.8f;

        // The binding template and the variable provider both come from the same ExpressionHost,
        // so batches opened on the probe cover the variables that are notified.
        SetTimingProbe(new ExpressionHost());
        SetPerfMonitor(new BindingTemplate(GetTimingProbe()));
        SetMetricRegistry(GetTimingProbe().GetContext());

        // Must follow SetMetricRegistry, because registration goes through GetVariables.
        RegisterProfilerVariables();

        // From here on, each sample record from the buffer manager drives OnAudioCallback.
        GetAudioCore().GetBufferManager().AddSampleHandler(OnAudioCallback);
        // Primes the statistics once so the variables hold real values before the first callback
        // arrives.
        RefreshAudioState();

        _midiRouter = new MidiControllerOutput();
        _midiRouter.SetLabel(StringTable2.Get(-1952119744));

        // Starting value for the clock sensitivity setting; configuration can replace it.
        MidiClockSensitivity = MidiClockSensitivity.Balanced;
    }

    /// <summary>
    /// After this call GetAudioCore returns null, and OnAudioCallback returns at once because it
    /// checks for that.
    /// </summary>
    public void Dispose()
    {
        _engine.Dispose();
        _engine = null;
    }

    // Activity
    public void EnterActivity()
    {
        // Only the 0-to-1 transition notifies listeners, so nested scopes inside an active period
        // raise nothing.
        _activityCount++;
        if (_activityCount == 1)
        {
            if (_activeListeners != null)
                _activeListeners(true);
        }
    }

    /// <summary>
    /// Notifies false only when the count reaches exactly 0. Each call must be paired with an
    /// earlier EnterActivity.
    /// </summary>
    public void ExitActivity()
    {
        _activityCount--;
        if (_activityCount == 0)
        {
            if (_activeListeners != null)
                _activeListeners(false);
        }
    }

    public bool IsActive()
    {
        return _activityCount > 0;
    }

    /// <summary>
    /// Lock-free add: if another thread replaces the delegate between the read and the exchange,
    /// CompareExchange returns that newer value, which differs from initialValue, and the loop
    /// retries the combine against it.
    /// </summary>
    public void AddActiveListener(Action<bool> a)
    {
        Action<bool> current = _activeListeners;
        Action<bool> newValue;
        Action<bool> initialValue;
        do
        {
            initialValue = current;
            newValue = (Action<bool>)Delegate.Combine(initialValue, a);
            // The exchange stores newValue only if the field still holds initialValue. It returns
            // whatever the field held, and the loop condition uses that to detect a lost race.
            current = Interlocked.CompareExchange(ref _activeListeners, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemoveActiveListener(Action<bool> a)
    {
        Action<bool> current = _activeListeners;
        Action<bool> newValue;
        Action<bool> initialValue;
        do
        {
            initialValue = current;
            newValue = (Action<bool>)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _activeListeners, newValue, initialValue);
        } while (current != initialValue);
    }

    /// <summary>
    /// Calls EnterActivity at once; disposing the returned scope calls ExitActivity, which makes a
    /// using block keep the object active for its duration.
    /// </summary>
    public IDisposable BeginActivityScope()
    {
        return new ActivityScope(this);
    }

    // Profiler variables
    void RegisterProfilerVariables()
    {
        // Binds each profiler variable name to a formatter. The formatters read the cached fields,
        // and the refresh methods call Notify with the same name when a field changes.
        GetVariables().SetVariable(StringTable2.Get(-1952119707), FormatHighMemory);
        GetVariables().SetVariable(StringTable2.Get(-1952119785), FormatLowMemory);
        GetVariables().SetVariable(StringTable2.Get(-1952119748), FormatErrorCount);
        GetVariables().SetVariable(StringTable2.Get(-1952119771), FormatCpuLoad);
        // The miss and hit percentages come from _cpuTimesDelta, the change over the last
        // interval, not from the cumulative totals.
        GetVariables().SetVariable(StringTable2.Get(-1952119586), () =>
        {
            return _cpuTimesDelta.GetMissPercent().ToString(StringTable2.Get(-1952118043));
        });
        GetVariables().SetVariable(StringTable2.Get(-1952119606), () =>
        {
            return _cpuTimesDelta.GetHitPercent().ToString(StringTable2.Get(-1952118043));
        });
        GetVariables().SetVariable(StringTable2.Get(-1952119567), FormatFirstIndex);
        GetVariables().SetVariable(StringTable2.Get(-1952119649), FormatLastIndex);
    }

    public double GetCpuLoad()
    {
        return _cpuLoad;
    }

    /// <summary>
    /// Runs for each sample record from the buffer manager while it is running, and takes the
    /// statistics from the record rather than from polling the engine.
    /// </summary>
    public void OnAudioCallback(SamplingProfiler.SampleRecord record)
    {
        // A threadId of 0 would be the divisor in the load formula below, so such records are
        // skipped along with calls made after Dispose.
        if (GetAudioCore() == null || record.threadId == 0)
            return;

        // All notifications up to EndBatch are grouped into one batch on the expression host.
        GetTimingProbe().BeginBatch();

        ProductKeyData previous = _memoryUsage;
        _memoryUsage = record.startState;

        // Load equals average ticks × start timestamp × processId × 100, divided by frequency ×
        // threadId. For example, 500 × 2 × 1 × 100 / (1000 × 1) gives 100.
        double load = (double)record.GetAverageTicks() * (double)GetAudioCore().GetBufferManager().GetStartTimestamp() * record.processId * 100d / (GetAudioCore().GetBufferManager().GetFrequency() * record.threadId);
        // Exact comparison, so any change in the computed double is published.
        if (load != _cpuLoad)
        {
            _cpuLoad = load;
            GetVariables().Notify(StringTable2.Get(-1952119771));
        }

        if (_memoryUsage.HighKey != previous.HighKey)
            GetVariables().Notify(StringTable2.Get(-1952119707));

        if (_memoryUsage.LowKey != previous.LowKey)
            GetVariables().Notify(StringTable2.Get(-1952119785));

        // Here the error count is taken directly from the record's durationStamp.
        // RefreshAudioState instead derives it as a checksum difference.
        if (record.durationStamp != _errorCount)
        {
            _errorCount = record.durationStamp;
            GetVariables().Notify(StringTable2.Get(-1952119748));
        }

        // Both engine indexes are read on every callback but notified only when they change.
        int firstIndex = _engine.GetFirstIndex();
        if (firstIndex != _firstIndex)
        {
            _firstIndex = firstIndex;
            GetVariables().Notify(StringTable2.Get(-1952119567));
        }

        int lastIndex = _engine.GetLastIndex();
        if (lastIndex != _lastIndex)
        {
            _lastIndex = lastIndex;
            GetVariables().Notify(StringTable2.Get(-1952119649));
        }

        // The record already carries the interval snapshot, so it is stored as the delta directly,
        // and both percentage variables are always notified.
        _cpuTimesDelta = record.stackSnapshot;
        GetVariables().Notify(StringTable2.Get(-1952119586));
        GetVariables().Notify(StringTable2.Get(-1952119606));

        // Refreshes the cumulative snapshot so that a later polled refresh subtracts from a
        // current baseline.
        AudioEngine.GetCpuTimes(out _cpuTimes);

        // Closes the batch opened at the top. No early return sits between BeginBatch and
        // EndBatch, so every batch opened here is closed.
        GetTimingProbe().EndBatch();
    }

    /// <summary>
    /// Polling path for statistics. While the buffer manager is running, OnAudioCallback already
    /// supplies the values, so this method only ticks the variables.
    /// </summary>
    public void RefreshAudioState()
    {
        // The early return keeps this method from overwriting values that the callback path has
        // just published.
        if (GetAudioCore().GetBufferManager().IsRunning())
        {
            GetTimingProbe().BeginBatch();
            GetVariables().Tick();
            GetTimingProbe().EndBatch();
            return;
        }

        ProductKeyData previous = _memoryUsage;
        // The previous memory reading is kept so that the high key, low key and checksum can be
        // compared with the new one.
        AudioEngine.GetMemoryUsage(out _memoryUsage);

        GetTimingProbe().BeginBatch();
        GetVariables().Tick();

        // Here the load comes from the engine's own load figure converted by ToPercent, not from
        // the record formula the callback uses.
        double load = GetAudioCore().ToPercent(GetAudioCore().GetLoadPercent());
        if (load != _cpuLoad)
        {
            _cpuLoad = load;
            GetVariables().Notify(StringTable2.Get(-1952119771));
        }

        if (_memoryUsage.HighKey != previous.HighKey)
            GetVariables().Notify(StringTable2.Get(-1952119707));

        if (_memoryUsage.LowKey != previous.LowKey)
            GetVariables().Notify(StringTable2.Get(-1952119785));

        // Errors are the checksum increase since the previous poll, computed in unsigned
        // arithmetic. For example, going from 40 to 43 gives 3.
        uint errors = _memoryUsage.Checksum - previous.Checksum;
        if (errors != _errorCount)
        {
            _errorCount = errors;
            GetVariables().Notify(StringTable2.Get(-1952119748));
        }

        int firstIndex = _engine.GetFirstIndex();
        if (firstIndex != _firstIndex)
        {
            _firstIndex = firstIndex;
            GetVariables().Notify(StringTable2.Get(-1952119567));
        }

        int lastIndex = _engine.GetLastIndex();
        if (lastIndex != _lastIndex)
        {
            _lastIndex = lastIndex;
            GetVariables().Notify(StringTable2.Get(-1952119649));
        }

        // The delta is computed from the previous and current cumulative snapshots and then feeds
        // the miss and hit percentage variables.
        CacheStats previousTimes = _cpuTimes;
        AudioEngine.GetCpuTimes(out _cpuTimes);
        // Previous is passed first and current second; the direction of the subtraction is decided
        // inside CacheStats.Subtract.
        _cpuTimesDelta = CacheStats.Subtract(previousTimes, _cpuTimes);
        GetVariables().Notify(StringTable2.Get(-1952119586));
        GetVariables().Notify(StringTable2.Get(-1952119606));

        GetTimingProbe().EndBatch();
    }

    public AudioEngine GetAudioCore()
    {
        return _engine;
    }

    public PluginChain GetMainGraph()
    {
        return _mainGraph;
    }

    public PluginChain GetMonitorGraph()
    {
        return _monitorGraph;
    }

    /// <summary>
    /// Persisted setting that forwards directly to the buffer manager's sample-rate value; no copy
    /// is stored here.
    /// </summary>
    [Configurable("profilerLevel")]
    public int ProfilerLevel
    {
        get { return _engine.GetBufferManager().GetSampleRate(); }
        set { _engine.GetBufferManager().SetSampleRate(value); }
    }

    /// <summary>
    /// Forwards to the buffer manager's history limit.
    /// </summary>
    [Configurable("profilerHistoryLength")]
    public int ProfilerHistoryLength
    {
        get { return _engine.GetBufferManager().GetHistoryLimit(); }
        set { _engine.GetBufferManager().SetHistoryLimit(value); }
    }

    /// <summary>
    /// Plain stored setting, first set in the constructor.
    /// </summary>
    [Configurable("midiClockSensitivity")]
    public MidiClockSensitivity MidiClockSensitivity
    {
        get { return _midiClockSensitivity; }
        set { _midiClockSensitivity = value; }
    }

    public AudioOutput2 GetMainRoot()
    {
        return _mainRoot;
    }

    public AudioOutput2 GetMonitorRoot()
    {
        return _monitorRoot;
    }

    // Starting event
    public void AddStartingHandler(Action a)
    {
        // Same compare-and-swap add pattern as AddActiveListener, applied to the starting event.
        // Each event below uses an identical add and remove pair.
        Action current = _starting;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Combine(initialValue, a);
            // The loop retries whenever another thread changed _starting after it was read.
            current = Interlocked.CompareExchange(ref _starting, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemoveStartingHandler(Action a)
    {
        Action current = _starting;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _starting, newValue, initialValue);
        } while (current != initialValue);
    }

    // Started event
    public void AddStartedHandler(Action a)
    {
        Action current = _started;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Combine(initialValue, a);
            current = Interlocked.CompareExchange(ref _started, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemoveStartedHandler(Action a)
    {
        Action current = _started;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _started, newValue, initialValue);
        } while (current != initialValue);
    }

    // Stopping event
    public void AddStoppingHandler(Action a)
    {
        Action current = _stopping;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Combine(initialValue, a);
            current = Interlocked.CompareExchange(ref _stopping, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemoveStoppingHandler(Action a)
    {
        Action current = _stopping;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _stopping, newValue, initialValue);
        } while (current != initialValue);
    }

    // Stopped event
    public void AddStoppedHandler(Action a)
    {
        Action current = _stopped;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Combine(initialValue, a);
            current = Interlocked.CompareExchange(ref _stopped, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemoveStoppedHandler(Action a)
    {
        Action current = _stopped;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _stopped, newValue, initialValue);
        } while (current != initialValue);
    }

    // Running changed event
    public void AddRunningChangedHandler(Action a)
    {
        Action current = _runningChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Combine(initialValue, a);
            current = Interlocked.CompareExchange(ref _runningChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemoveRunningChangedHandler(Action a)
    {
        Action current = _runningChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _runningChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    public bool IsRunning()
    {
        return _isRunning;
    }

    /// <summary>
    /// Raises runningChanged only on an actual transition, so a repeated SetRunning(false) during
    /// Stop is silent.
    /// </summary>
    void SetRunning(bool running)
    {
        if (_isRunning != running)
        {
            _isRunning = running;
            if (_runningChanged != null)
                _runningChanged();
        }
    }

    internal MixerChannelGroup GetMixerNode()
    {
        return _mixer;
    }

    internal AudioNode GetMonitorRootInternal()
    {
        return _monitorRoot;
    }

    // Get audio driver name
    public string GetAudioDriverName()
    {
        // Throws when no driver is selected. Start checks for this case first and throws a
        // ProfilerException instead.
        if (AudioDriverSpec == null)
            throw new InvalidOperationException(StringTable2.Get(-1952119673));

        return AudioDriverSpec.FormatKey();
    }

    /// <summary>
    /// Among enabled ports, disables every later one whose name matches an earlier one, ignoring
    /// case. Names A, a, B, A leave only the first A and B enabled.
    /// </summary>
    void DisableDuplicatePorts(IEnumerable<MonitorItemBase> port)
    {
        bool bHaveDisabledOne = false;

        // The enabled list is taken once. A port disabled later still stays in the list and can
        // still disable further duplicates, which is how a third copy gets caught.
        List<MonitorItemBase> ap = port.Where(x => x.Enabled).ToList();
        for (int i = 0; i < ap.Count - 1; i++)
        {
            for (int j = i + 1; j < ap.Count; j++)
            {
                // The check on ap[j].Enabled skips ports that an earlier i already disabled.
                if (ap[j].Enabled && string.Compare(ap[i].Name, ap[j].Name, true) == 0)
                {
                    DebugLog.Error(StringTable2.Get(-1952119643), new object[] { ap[j].Name });
                    ap[j].Enabled = false;
                    bHaveDisabledOne = true;
                    // Leaves only the inner loop: each i disables at most one duplicate, and the
                    // remaining copies are caught as later values of i.
                    break;
                }
            }
        }

        // portsChanged is raised once per call, and only when something was disabled.
        if (bHaveDisabledOne)
        {
            if (_portsChanged != null)
                _portsChanged();
        }
    }

    // Ports changed event
    public void AddPortsChangedHandler(Action a)
    {
        Action current = _portsChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Combine(initialValue, a);
            current = Interlocked.CompareExchange(ref _portsChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemovePortsChangedHandler(Action a)
    {
        Action current = _portsChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _portsChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    // Start the audio engine
    public void Start()
    {
        // Calling Start while already running does nothing.
        if (_isRunning)
            return;

        // Any exception after this point runs Stop to undo what was built, then rethrows the
        // exception.
        try
        {
            // Ensure no duplicated ports
            DisableDuplicatePorts(AudioInputPorts);
            DisableDuplicatePorts(AudioOutputPorts);
            DisableDuplicatePorts(MidiInputPorts);
            DisableDuplicatePorts(MidiOutputPorts);

            // The duplicate scan runs before this check, so ports may already be disabled when a
            // missing driver causes the throw.
            if (AudioDriverSpec == null)
                throw new ProfilerException(StringTable2.Get(-1952119539));

            // The session's sample rate and buffer size come from the stored per-driver settings
            // inside CreateDriverInstance. The double-precision flag is applied to the engine
            // separately.
            GetAudioCore().SetHostPlugin(CreateDriverInstance(AudioDriverSpec));
            GetAudioCore().SetEnabled(DoublePrecisionAudio);

            // Get the driver
            AudioSession session = GetAudioCore().GetHostPlugin();
            // The handler is attached to the new session. Stop disposes the session without
            // detaching the handler from it.
            session.Changed += OnDriverChanged;

            // Disable all input/output channels
            int i;
            // Every channel starts disabled with order -1, so only channels that the port mappings
            // turn back on take part.
            for (i = 0; i < session.GetOutputChannels().Length; i++)
            {
                session.GetOutputChannels()[i].SetEnabled(false);
                session.GetOutputChannels()[i].SetOrder(-1);
            }
            for (i = 0; i < session.GetInputChannels().Length; i++)
            {
                session.GetInputChannels()[i].SetEnabled(false);
                session.GetInputChannels()[i].SetOrder(-1);
            }

            // Apply ports
            AudioInputPorts.ForEach(x => x.ActivateMappedChannels(session, GetAudioDriverName()));
            AudioOutputPorts.ForEach(x => x.SetMatchingChannelsActive(session, GetAudioDriverName()));

            // The device is opened after port mapping and before the starting event and channel
            // numbering.
            _engine.OpenDevice();
            if (_starting != null)
                _starting();

            // Configure actual channel indicies
            int outputCount = 0;
            // Enabled channels are renumbered contiguously. Enabled outputs 0, 2 and 3 receive
            // orders 0, 1 and 2, and outputCount ends at 3.
            for (i = 0; i < session.GetOutputChannels().Length; i++)
            {
                if (session.GetOutputChannels()[i].IsEnabled())
                    session.GetOutputChannels()[i].SetOrder(outputCount++);
            }
            int inputCount = 0;
            for (i = 0; i < session.GetInputChannels().Length; i++)
            {
                if (session.GetInputChannels()[i].IsEnabled())
                    session.GetInputChannels()[i].SetOrder(inputCount++);
            }

            // Create graphs
            PluginChain mainGraph = new PluginChain(_mainTarget);
            mainGraph.SetLabel(StringTable2.Get(-1952119502));
            _mainGraph = mainGraph;

            PluginChain monitorGraph = new PluginChain(_monitorTarget);
            monitorGraph.SetLabel(StringTable2.Get(-1952119334));
            _monitorGraph = monitorGraph;

            // Create mixer
            _mixer = new MixerChannelGroup();
            // The mixer gets the stored master gain and output scale, so gain changes made while
            // stopped take effect at Start.
            _mixer.SetContainer(_monitorGraph);
            _mixer.SetLabel(StringTable2.Get(-1952119299));
            _mixer.SetGain(_masterOutputGain);
            _mixer.SetVolume(_outputGainScale);
            // One active mixer channel per enabled output channel, each labelled with the mixer's
            // label.
            for (i = 0; i < outputCount; i++)
            {
                ItemContainer channel = new ItemContainer();
                channel.SetActive(true);
                channel.SetLabel(_mixer.GetLabel());
                _mixer.GetChannels().AddItem(channel);
            }

            // Each output port receives the product of master output gain and scale, the same
            // product the gain setters push later.
            foreach (MidiRoutingPlugin port in AudioOutputPorts)
            {
                port.SetSampleRate(_masterOutputGain * _outputGainScale);
            }

            // The monitor root takes its audio from the engine as a provider.
            _monitorRoot.SetSourceNode(GetAudioCore().AsProvider());

            // Limiter
            if (EnableAudioLimiter)
            {
                // When enabled, the Fader sits between the mixer and the main root, with level 1
                // and ratio set to the threshold; otherwise the mixer feeds the main root
                // directly.
                _limiter = new Fader();
                _limiter.SetContainer(_monitorGraph);
                _limiter.SetLevel(1f);
                _limiter.SetRatio(AudioLimiterThreshold);
                _limiter.SetTarget(_mixer);
                _mainRoot.SetSourceNode(_limiter);
            }
            else
            {
                _mainRoot.SetSourceNode(_mixer);
            }

            // The main root becomes the engine's source provider, which makes it the end of the
            // output chain.
            GetAudioCore().SetSourceProvider(_mainRoot);

            // Attach ports
            EnumerableExtensions2.ForEach(AudioInputPorts.Where(x => x.Enabled), x => x.ProcessBlock(this, _mainGraph, _monitorGraph));
            // Only enabled ports are attached. Audio inputs and outputs get both graphs, MIDI
            // inputs the main graph, and MIDI outputs the monitor graph.
            EnumerableExtensions2.ForEach(AudioOutputPorts.Where(x => x.Enabled), AttachOutput);
            EnumerableExtensions2.ForEach(MidiInputPorts.Where(x => x.Enabled), AttachMidiInput);
            EnumerableExtensions2.ForEach(MidiOutputPorts.Where(x => x.Enabled), AttachMidiOutput);

            // Clock devices
            if (AppInfo.HasEdition(FeatureFlag.MidiClock))
            {
                // Creates one bus per input clock device name and one group per output clock
                // device name, skipping names that already exist. The groups take _monitorGraph as
                // their container, so this must follow graph creation.
                MidiInputClockDevices.ForEach(x => GetOrCreateBusOutput(x));
                MidiOutputClockDevices.ForEach(x => GetOrCreateMidiPort(x));
            }

            // Buses created before this Start (for example by an earlier GetOrCreateBusOutput
            // call) are moved into the new main graph here.
            _buses.ForEach(x =>
            {
                x.GetConnection().SetContainer(_mainGraph);
                x.GetControllerOutput().SetContainer(_mainGraph);
                x.SetChain(_mainGraph);
            });
            _midiGroups.ForEach(x => x.SetContainer(_monitorGraph));
            _midiRouter.SetContainer(_mainGraph);

            // Metronome
            ApplyMetronomeSounds();
            _metronome.SetContainer(_monitorGraph);

            // The main output is the first enabled output port whose name matches the fixed name
            // that EnsureDefaultAudioOutput also uses. Stop looks it up the same way to remove the
            // metronome.
            MidiRoutingPlugin mainOutput = AudioOutputPorts.Where(x => x.Enabled && x.Name == StringTable2.Get(-1952061379)).FirstOrDefault();
            if (mainOutput != null)
            {
                // Each channel of that port gets an effect in slot 0 targeting the metronome at
                // unity base and output gain, so the click plays on every channel.
                foreach (ItemContainer channel in mainOutput.GetMidiTrack().GetChannels())
                {
                    PanFadeEffect effect = new PanFadeEffect();
                    effect.SetSlot(0);
                    effect.SetTarget(_metronome);
                    effect.SetBaseGain(1f);
                    effect.SetOutputGain(1f);
                    channel.GetChildren().AddItem(effect);
                }
            }

            // The roots are assigned crosswise: the main root goes in the monitor graph and the
            // monitor root goes in the main graph.
            _mainRoot.SetContainer(_monitorGraph);
            _monitorRoot.SetContainer(_mainGraph);

            // The graphs are attached only after every node has been placed in them, and the
            // engine is opened last.
            _mainGraph.Attach(_engine);
            _monitorGraph.Attach(_engine);

            // Open the engine
            _engine.Open();

            // Running is set and the started event raised only after the engine opens
            // successfully. A throw before this point leaves _isRunning false.
            SetRunning(true);
            if (_started != null)
                _started();

            // Meters
            EnumerableExtensions2.ForEach(AudioInputPorts.Where(x => x.Enabled && x.IncludeInMasterIndicator), AddInputMeters);
            // Meters are added only after the started event, from enabled ports flagged
            // IncludeInMasterIndicator.
            EnumerableExtensions2.ForEach(AudioOutputPorts.Where(x => x.Enabled && x.IncludeInMasterIndicator), AddOutputMeters);
        }
        catch (Exception)
        {
            // Stop also runs the stopping and stopped events, so listeners see a full stop even
            // when startup failed.
            Stop();
            throw;
        }
    }

    // Stop the audio engine
    public void Stop()
    {
        // Stopping event
        if (_stopping != null)
            _stopping();

        // Stop closes the engine before detaching anything. Most graph objects are checked for
        // null first, so it also works after a Start that failed partway.
        _engine.Close();

        // Removes the metronome owner filter from the main output's track. The lookup uses the
        // same name match as Start.
        MidiRoutingPlugin mainOutput = AudioOutputPorts.Where(x => x.Enabled && x.Name == StringTable2.Get(-1952061379)).FirstOrDefault();
        if (mainOutput != null && mainOutput.GetMidiTrack() != null)
        {
            mainOutput.GetMidiTrack().ApplyOwnerFilter(_metronome, false);
        }

        // Graph detach is only scheduled here; the graphs are disposed near the end, after the
        // stopped event.
        if (_monitorGraph != null)
            _monitorGraph.ScheduleDetach();
        if (_mainGraph != null)
            _mainGraph.ScheduleDetach();

        _metronome.SetContainer(null);
        _midiRouter.SetContainer(null);

        // Each bus and group is detached from its containers and disposed, and then both lists are
        // cleared, so the next Start begins with none.
        _buses.ForEach(x =>
        {
            x.GetControllerOutput().SetContainer(null);
            x.GetConnection().SetContainer(null);
            x.SetChain(null);
            x.Dispose();
        });
        _midiGroups.ForEach(x =>
        {
            x.GetHost().SetContainer(null);
            x.SetContainer(null);
            x.Dispose();
        });
        _buses.Clear();
        _midiGroups.Clear();

        // MIDI ports are detached and audio ports reset, whether or not they were enabled.
        MidiInputPorts.ForEach(x => x.Detach());
        MidiOutputPorts.ForEach(x => x.Detach());
        AudioInputPorts.ForEach(x => x.Reset());
        AudioOutputPorts.ForEach(x => x.Reset());

        // The engine's provider is cleared before the roots and mixer it pointed to are taken
        // apart.
        GetAudioCore().SetSourceProvider(null);

        if (_mainRoot != null)
        {
            _mainRoot.SetContainer(null);
            _mainRoot.SetSourceNode(null);
        }
        if (_monitorRoot != null)
        {
            _monitorRoot.SetContainer(null);
            _monitorRoot.SetSourceNode(null);
        }

        // The mixer and limiter are disposed and nulled, so MasterOutputGain and
        // SetOutputGainScale skip the mixer until the next Start.
        if (_mixer != null)
        {
            _mixer.SetContainer(null);
            _mixer.Dispose();
            _mixer = null;
        }
        if (_limiter != null)
        {
            _limiter.SetContainer(null);
            _limiter.Dispose();
            _limiter = null;
        }

        // The session is detached from the engine before it is disposed.
        if (GetAudioCore().GetHostPlugin() != null)
        {
            AudioSession session = GetAudioCore().GetHostPlugin();
            GetAudioCore().SetHostPlugin(null);
            session.Dispose();
        }

        // Listeners to runningChanged and stopped still see the graphs, which are disposed only
        // afterwards.
        SetRunning(false);
        if (_stopped != null)
            _stopped();

        if (_mainGraph != null)
        {
            _mainGraph.Dispose();
            _mainGraph = null;
        }
        if (_monitorGraph != null)
        {
            _monitorGraph.Dispose();
            _monitorGraph = null;
        }

        // The meter groups are emptied because Start adds to them again on each run.
        _outputMeters.Reset();
        _inputMeters.Reset();
    }

    // Clock targets
    public void AddClockDevice(ClockSyncDevice target)
    {
        // All four clock-routing methods do nothing unless the MidiClock feature is present.
        if (!AppInfo.HasEdition(FeatureFlag.MidiClock))
            return;

        // Sets the target only on buses whose key is listed in MidiInputClockDevices; a null
        // target clears it.
        EnumerableExtensions2.ForEach(_buses.Where(x => MidiInputClockDevices.Contains(x.GetKey())), x => x.SetClockTarget(target));
    }

    public void RemoveClockDevice(ClockSyncDevice target)
    {
        if (!AppInfo.HasEdition(FeatureFlag.MidiClock))
            return;

        // Ignores the target argument and sets every listed bus's clock target to null.
        AddClockDevice(null);
    }

    public void AddForwardingSlot(SlotNode group)
    {
        if (!AppInfo.HasEdition(FeatureFlag.MidiClock))
            return;

        // Adds every clock output group named in MidiOutputClockDevices to the slot's observers.
        EnumerableExtensions2.ForEach(_midiGroups.Where(x => MidiOutputClockDevices.Contains(x.GetName())), x => group.GetObservers().AddItem(x));
    }

    /// <summary>
    /// Clears every observer of the group, not only those added by AddForwardingSlot.
    /// </summary>
    public void RemoveForwardingSlot(SlotNode group)
    {
        if (!AppInfo.HasEdition(FeatureFlag.MidiClock))
            return;

        // Clears the group's whole observer list.
        group.GetObservers().Clear();
    }

    /// <summary>
    /// Exact, case-sensitive name match; returns null when no bus exists, for example while
    /// stopped, since Stop clears the list.
    /// </summary>
    public MidiSender FindMidiSender(string name)
    {
        return _buses.FirstOrDefault(x => x.GetKey() == name);
    }

    public NativeWindowItem FindMidiGroup(string name)
    {
        return _midiGroups.FirstOrDefault(x => x.GetName() == name);
    }

    /// <summary>
    /// Returns the existing bus's connection or builds a new bus. The connection targets the bus's
    /// own enabled controller output, and both are labelled with the name.
    /// </summary>
    internal ConnectionNode GetOrCreateBusOutput(string name)
    {
        // Lookup by key makes repeated calls with the same name return the same connection, which
        // is how duplicate entries in MidiInputClockDevices collapse to a single bus.
        MidiSender bus = _buses.FirstOrDefault(x => x.GetKey() == name);
        if (bus == null)
        {
            bus = new MidiSender(name);
            bus.SetName(name);
            _buses.Add(bus);

            // Containers are not set here. Start assigns the main graph to all buses after the
            // clock devices are created.
            bus.SetControllerOutput(new MidiControllerOutput());
            bus.GetControllerOutput().SetLabel(name);
            bus.GetControllerOutput().SetEnabled(true);
            bus.SetConnection(new ConnectionNode());
            bus.GetConnection().SetTarget(bus.GetControllerOutput());
            bus.GetConnection().SetLabel(name);
        }

        // Unlike GetOrCreateMidiPort, this returns the connection node, not the bus.
        return bus.GetConnection();
    }

    /// <summary>
    /// Returns the host of an existing or new group. A new host is placed in the current monitor
    /// graph, which is null if this runs while stopped.
    /// </summary>
    internal NativeHookHost GetOrCreateMidiPort(string name)
    {
        NativeWindowItem group = _midiGroups.FirstOrDefault(x => x.GetName() == name);
        if (group == null)
        {
            group = new NativeWindowItem(name);
            _midiGroups.Add(group);

            // The host is created with false and becomes the group's parent handle.
            group.SetHost(new NativeHookHost(false));
            group.GetHost().SetLabel(StringTable2.Get(-1952119323));
            group.GetHost().SetContainer(_monitorGraph);
            group.SetParentHandle(group.GetHost());
        }

        return group.GetHost();
    }

    // Send sustain off, all notes off and all sound off on every channel
    public void SendAllNotesOff()
    {
        // Does nothing while stopped. When running, each group gets 16 channels × 3 messages,
        // which is 48 control changes.
        if (IsRunning())
        {
            _midiGroups.ForEach(x =>
            {
                // Channels 0 to 15 cover every MIDI channel; each message carries value 0 and a
                // zero timestamp argument.
                for (int i = 0; i < 16; i++)
                {
                    GetMidiRouter().Send(x, true, MidiMessage.CreateControlChange(i, 0x40, 0, 0u));
                    GetMidiRouter().Send(x, true, MidiMessage.CreateControlChange(i, 0x7B, 0, 0u));
                    GetMidiRouter().Send(x, true, MidiMessage.CreateControlChange(i, 0x78, 0, 0u));
                }
            });
        }
    }

    public MidiControllerOutput GetMidiRouter()
    {
        return _midiRouter;
    }

    // Get driver options
    public List<AudioDevice> ListDriverSpecs()
    {
        // Order of the list: one Null entry, then one Multi entry per stored multi-driver config,
        // then the devices reported by AudioDevice.ListDevices.
        _driverSpecs = new List<AudioDevice>();
        _driverSpecs.Add(new AudioDevice(AudioDriverHost.Null, StringTable2.Get(-1952076121), Localizer.Localize(StringTable2.Get(-1952076121))));
        // Multi entries use the config name for both the key and the display name, which is how
        // FindMultiDriverConfig matches them later.
        _driverSpecs.AddRange(MultiDriverConfigs.Select(x =>
        {
            return new AudioDevice(AudioDriverHost.Multi, x.Name, x.Name);
        }));
        _driverSpecs.AddRange(AudioDevice.ListDevices());
        return _driverSpecs;
    }

    /// <summary>
    /// Returns null for any non-Multi spec. For a Multi spec whose config no longer exists it
    /// throws with a localized message instead of returning null.
    /// </summary>
    public object FindMultiDriverConfig(AudioDevice spec)
    {
        if (spec.GetDeviceType() == AudioDriverHost.Multi)
        {
            AudioDriverSetup config = MultiDriverConfigs.FirstOrDefault(x => x.Name == spec.GetName());
            if (config == null)
                throw new InvalidOperationException(string.Format(Localizer.Localize(StringTable2.Get(-1952119415)), spec.GetName()));
            return config;
        }

        return null;
    }

    /// <summary>
    /// A Multi spec builds its session from the stored config; any other spec gets a plain session
    /// on the engine.
    /// </summary>
    public AudioSession CreateDriverInstance(AudioDevice spec)
    {
        // A multi driver is built from its stored config's enabled devices
        AudioDriverSetup multi = FindMultiDriverConfig(spec) as AudioDriverSetup;
        AudioSession session = multi != null ? multi.BuildSession(_engine) : new AudioSession(_engine, spec);
        // Stored settings override the session's sample rate and buffer size. With none stored and
        // no legacy values, the session keeps whatever its constructor gave it.
        AudioConfig settings = GetDriverSettings(spec);
        if (settings != null)
        {
            session.SetSampleRate(settings.SampleRate);
            session.SetBufferSize(settings.BufferSize);
        }
        return session;
    }

    public IEnumerable<MixerChannelBase> EnumerateAudioPorts()
    {
        // Inputs come before outputs in each enumeration, and the enumerations are lazy, so they
        // reflect the lists at the time they are iterated.
        return AudioInputPorts.Cast<MixerChannelBase>().Concat(AudioOutputPorts);
    }

    public IEnumerable<MidiDeviceBase> EnumerateMidiPorts()
    {
        return MidiInputPorts.Cast<MidiDeviceBase>().Concat(MidiOutputPorts);
    }

    public IEnumerable<MonitorItemBase> EnumerateInputPorts()
    {
        // In the input and output enumerations MIDI ports come first, then audio ports;
        // EnumerateAllPorts yields all inputs before all outputs.
        return MidiInputPorts.Cast<MonitorItemBase>().Concat(AudioInputPorts);
    }

    public IEnumerable<MonitorItemBase> EnumerateOutputPorts()
    {
        return MidiOutputPorts.Cast<MonitorItemBase>().Concat(AudioOutputPorts);
    }

    public IEnumerable<MonitorItemBase> EnumerateAllPorts()
    {
        return EnumerateInputPorts().Concat(EnumerateOutputPorts());
    }

    public string GetVstPluginPath()
    {
        return _vstPluginPath;
    }

    public void SetVstPluginPath(string value)
    {
        _vstPluginPath = value;
    }

    /// <summary>
    /// The settings below forward directly to the engine or to static engine state and store
    /// nothing themselves.
    /// </summary>
    [Configurable("threadPoolSize")]
    public int ThreadPoolSize
    {
        get { return GetAudioCore().GetPriorityLevel(); }
        set { GetAudioCore().SetPriorityLevel(value); }
    }

    [Configurable("pagingThreadMode")]
    public PagingThreadMode PagingThreadMode
    {
        get { return AudioEngine.GetPagingMode(); }
        set { AudioEngine.SetPagingMode(value); }
    }

    [Configurable("multiProcessorMode")]
    public MultiProcessorMode MultiProcessorMode
    {
        get { return GetAudioCore().GetMultiProcessorMode(); }
        set { GetAudioCore().SetMultiProcessorMode(value); }
    }

    [Configurable("sampleRateConversionQuality")]
    public SrcQuality SampleRateConversionQuality
    {
        get { return GetAudioCore().GetSrcQuality(); }
        set { GetAudioCore().SetSrcQuality(value); }
    }

    [Configurable("enableAudioLimiter")]
    public bool EnableAudioLimiter
    {
        get { return _enableAudioLimiter; }
        set { _enableAudioLimiter = value; }
    }

    [Configurable("audioLimiterThreshold")]
    public float AudioLimiterThreshold
    {
        get { return _audioLimiterThreshold; }
        set { _audioLimiterThreshold = value; }
    }

    /// <summary>
    /// Forwards to the engine's output index.
    /// </summary>
    [Configurable("bufferCount")]
    public int BufferCount
    {
        get { return _engine.GetOutputIndex(); }
        set { _engine.SetOutputIndex(value); }
    }

    [Configurable("powerPlan")]
    public string PowerPlan
    {
        get { return _engine.GetStatusText(); }
        set { _engine.SetStatusText(value); }
    }

    // Is double precision realtime audio
    [Configurable("doublePrecisionAudio")]
    public bool DoublePrecisionAudio
    {
        get { return _doublePrecisionAudio; }
        set { _doublePrecisionAudio = value; }
    }

    // Audio driver
    [Configurable("audioDriver")]
    public AudioDevice AudioDriverSpec
    {
        get { return _audioDriverSpec; }
        set { _audioDriverSpec = value; }
    }

    // Get audio driver settings
    public AudioConfig GetDriverSettings(AudioDevice spec)
    {
        // A stored entry for the driver key always wins.
        AudioConfig settings;
        if (_audioDriverSettings.TryGetValue(spec.FormatKey(), out settings))
            return settings;

        // Legacy migration: non-zero hidden rate and buffer values, say 48000 and 256, become this
        // driver's entry, and both fields are then zeroed.
        if (_sampleRate != 0 && _bufferSize != 0)
        {
            settings = new AudioConfig()
            {
                SampleRate = _sampleRate,
                BufferSize = _bufferSize
            };

            // Zeroing makes the legacy values apply to only the first driver queried without its
            // own entry; later drivers get null.
            _sampleRate = 0;
            _bufferSize = 0;

            _audioDriverSettings[spec.FormatKey()] = settings;
            return settings;
        }

        // With no stored entry and no legacy values, CreateDriverInstance leaves the session
        // settings unchanged.
        return null;
    }

    /// <summary>
    /// Overwrites any existing entry for the same driver key.
    /// </summary>
    public void SetDriverSettings(AudioDevice spec, AudioConfig settings)
    {
        _audioDriverSettings[spec.FormatKey()] = settings;
    }

    // Meters
    public AudioOutput2 GetAudioInputMeters()
    {
        return _inputMeters;
    }

    public AudioOutput2 GetAudioOutputMeters()
    {
        return _outputMeters;
    }

    /// <summary>
    /// Only MidiOutputPorts are examined; a port counts when it is enabled, flagged for the master
    /// indicator and reported available.
    /// </summary>
    public bool HasActiveOutputs()
    {
        for (int i = 0; i < MidiOutputPorts.Count; i++)
        {
            var item = MidiOutputPorts[i];

            // Returns on the first match; an empty list gives false.
            if (item.Enabled && item.IncludeInMasterIndicator && item.IsAvailable())
                return true;
        }
        return false;
    }

    public bool HasActiveInputs()
    {
        for (int i = 0; i < MidiInputPorts.Count; i++)
        {
            var item = MidiInputPorts[i];

            if (item.Enabled && item.IncludeInMasterIndicator && item.IsAvailable())
                return true;
        }
        return false;
    }

    // Master output gain event
    public void AddMasterOutputGainHandler(Action a)
    {
        // Compare-and-swap add, as in the other events; the gain events are raised by their
        // property setters.
        Action current = _masterOutputGainChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Combine(initialValue, a);
            current = Interlocked.CompareExchange(ref _masterOutputGainChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemoveMasterOutputGainHandler(Action a)
    {
        Action current = _masterOutputGainChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _masterOutputGainChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    // Master input gain event
    public void AddMasterInputGainHandler(Action a)
    {
        Action current = _masterInputGainChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Combine(initialValue, a);
            current = Interlocked.CompareExchange(ref _masterInputGainChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemoveMasterInputGainHandler(Action a)
    {
        Action current = _masterInputGainChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _masterInputGainChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    // Audio level
    [Configurable("masterOutputGain")]
    public float MasterOutputGain
    {
        get { return _masterOutputGain; }
        // Stores the gain, updates the mixer if running, raises the event, then pushes gain ×
        // scale to each output port. A gain of 0.5 with scale 0.8 sends 0.4.
        set
        {
            _masterOutputGain = value;

            // The mixer exists only between Start and Stop; while stopped, the value is applied at
            // the next Start.
            if (_mixer != null)
                _mixer.SetGain(value);

            if (_masterOutputGainChanged != null)
                _masterOutputGainChanged();

            // Updates ports whether or not the engine is running, including disabled ports.
            foreach (MidiRoutingPlugin port in AudioOutputPorts)
            {
                port.SetSampleRate(_masterOutputGain * _outputGainScale);
            }
        }
    }

    public float GetOutputGainScale()
    {
        return _outputGainScale;
    }

    /// <summary>
    /// The scale goes to the mixer volume, and the product goes to the ports just as the gain
    /// setter does. No event is raised.
    /// </summary>
    public void SetOutputGainScale(float amount)
    {
        _outputGainScale = amount;

        if (_mixer != null)
            _mixer.SetVolume(amount);

        foreach (MidiRoutingPlugin port in AudioOutputPorts)
        {
            port.SetSampleRate(_masterOutputGain * _outputGainScale);
        }
    }

    /// <summary>
    /// The engine receives the product of gain and scale. A gain of 1 and scale 0.5 yields 0.5.
    /// </summary>
    void ApplyInputGain()
    {
        _engine.SetMasterGain(_masterInputGain * _inputGainScale);
    }

    // Input audio level
    [Configurable("masterInputGain")]
    public float MasterInputGain
    {
        get { return _masterInputGain; }
        // Applies immediately, running or not, and then raises the input gain event;
        // SetInputGainScale applies the gain but raises no event.
        set
        {
            _masterInputGain = value;

            ApplyInputGain();

            // Event
            if (_masterInputGainChanged != null)
                _masterInputGainChanged();
        }
    }

    public float GetInputGainScale()
    {
        return _inputGainScale;
    }

    /// <summary>
    /// Updates the scale and reapplies the combined input gain to the engine.
    /// </summary>
    public void SetInputGainScale(float amount)
    {
        _inputGainScale = amount;
        ApplyInputGain();
    }

    /// <summary>
    /// Fills empty settings with defaults. Each list is filled only when it is empty, so existing
    /// user ports are never changed.
    /// </summary>
    public void EnsureDefaultPorts()
    {
        // Ensure there is a driver
        if (AudioDriverSpec == null)
        {
            // Picks the first real device from ListDriverSpecs, skipping the Null and Multi
            // entries; if none exist, the driver stays unset.
            AudioDevice spec = ListDriverSpecs().FirstOrDefault(x => x.GetDeviceType() != AudioDriverHost.Null && x.GetDeviceType() != AudioDriverHost.Multi);
            if (spec != null)
                AudioDriverSpec = spec;
        }

        // A new default output gets two channel mappings, and then the fixed-name main output that
        // Start uses for the metronome is added too.
        if (AudioOutputPorts.Count == 0)
        {
            MidiRoutingPlugin p = new MidiRoutingPlugin()
            {
                Name = Localizer.Localize(StringTable2.Get(-1952118145)),
                Enabled = true,
                Default = true
            };
            p.GetChannels().Add(new AssignmentMap() { Name = Localizer.Localize(StringTable2.Get(-1952101100)) });
            p.GetChannels().Add(new AssignmentMap() { Name = Localizer.Localize(StringTable2.Get(-1952101111)) });

            AudioOutputPorts.Add(p);

            // Adds the fixed-name main output only if a port with that name is not already
            // present.
            EnsureDefaultAudioOutput();
        }

        // The default input gets two channel mappings but no Default flag.
        if (AudioInputPorts.Count == 0)
        {
            MidiRouterNode a = new MidiRouterNode()
            {
                Name = Localizer.Localize(StringTable2.Get(-1952118165)),
                Enabled = true,
            };
            a.GetChannels().Add(new AssignmentMap() { Name = Localizer.Localize(StringTable2.Get(-1952101100)) });
            a.GetChannels().Add(new AssignmentMap() { Name = Localizer.Localize(StringTable2.Get(-1952101111)) });
            AudioInputPorts.Add(a);
        }

        if (MidiInputPorts.Count == 0)
        {
            MidiInputPorts.Add(new MidiInputTrack()
            {
                Name = Localizer.Localize(StringTable2.Get(-1952118255)),
                Enabled = true,
                Default = true
            });

            // Besides the default input, a second port bound to the single device named by that
            // same localized string is ensured.
            EnsureDefaultMidiInput();
        }

        if (MidiOutputPorts.Count == 0)
        {
            MidiOutputPorts.Add(new MidiInputChannel()
            {
                Name = Localizer.Localize(StringTable2.Get(-1952118211)),
                Enabled = true
            });

            // Ensures the matching named output port, in the same way as the input side.
            EnsureDefaultMidiOutput();
        }
    }

    /// <summary>
    /// Adds the named input port once; the Any check keeps repeated calls from adding duplicates.
    /// </summary>
    public void EnsureDefaultMidiInput()
    {
        // The name is compared against the localized string, so the check depends on the current
        // localization.
        if (!MidiInputPorts.Any(x => x.Name == Localizer.Localize(StringTable2.Get(-1952078528))))
        {
            List<MidiInputTrack> ports = MidiInputPorts;
            MidiInputTrack port = new MidiInputTrack() { Name = Localizer.Localize(StringTable2.Get(-1952078528)), Enabled = true };
            port.SetMidiDevices(new List<string>() { Localizer.Localize(StringTable2.Get(-1952078528)) });
            ports.Add(port);
        }
    }

    public void EnsureDefaultMidiOutput()
    {
        if (!MidiOutputPorts.Any(x => x.Name == Localizer.Localize(StringTable2.Get(-1952078528))))
        {
            List<MidiInputChannel> ports = MidiOutputPorts;
            MidiInputChannel port = new MidiInputChannel() { Name = Localizer.Localize(StringTable2.Get(-1952078528)), Enabled = true };
            port.SetMidiDevices(new List<string>() { Localizer.Localize(StringTable2.Get(-1952078528)) });
            ports.Add(port);
        }
    }

    /// <summary>
    /// Ensures the main output port that Start and Stop find by name. Its name is not localized,
    /// unlike the channel name it receives.
    /// </summary>
    public void EnsureDefaultAudioOutput()
    {
        // An existing port with this name, enabled or not, satisfies the check.
        if (!AudioOutputPorts.Any(x => x.Name == StringTable2.Get(-1952061379)))
        {
            MidiRoutingPlugin port = new MidiRoutingPlugin() { Name = StringTable2.Get(-1952061379), Enabled = true };
            port.GetChannels().Add(new AssignmentMap() { Name = Localizer.Localize(StringTable2.Get(-1952101059)) });
            AudioOutputPorts.Add(port);
        }
    }

    /// <summary>
    /// Accessors for the three profiler objects the constructor creates; only the getters are
    /// public.
    /// </summary>
    public ExpressionHost GetTimingProbe()
    {
        return _timingProbe;
    }

    void SetTimingProbe(ExpressionHost value)
    {
        _timingProbe = value;
    }

    public BindingTemplate GetBindingTemplate()
    {
        return _perfMonitor;
    }

    void SetPerfMonitor(BindingTemplate value)
    {
        _perfMonitor = value;
    }

    /// <summary>
    /// The provider holds the profiler variables; both refresh paths notify through it and tick it.
    /// </summary>
    public TimeVariableProvider GetVariables()
    {
        return _metricRegistry;
    }

    void SetMetricRegistry(TimeVariableProvider value)
    {
        _metricRegistry = value;
    }

    // Log
    public void RaiseLog(string message, LogLevel level)
    {
        // Passes the message to every log handler; with none registered it is dropped.
        if (_log != null)
            _log(message, level);
    }

    public void AddLogHandler(Action<string, LogLevel> a)
    {
        Action<string, LogLevel> current = _log;
        Action<string, LogLevel> newValue;
        Action<string, LogLevel> initialValue;
        do
        {
            initialValue = current;
            newValue = (Action<string, LogLevel>)Delegate.Combine(initialValue, a);
            current = Interlocked.CompareExchange(ref _log, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemoveLogHandler(Action<string, LogLevel> a)
    {
        Action<string, LogLevel> current = _log;
        Action<string, LogLevel> newValue;
        Action<string, LogLevel> initialValue;
        do
        {
            initialValue = current;
            newValue = (Action<string, LogLevel>)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _log, newValue, initialValue);
        } while (current != initialValue);
    }

    // Apply metronome sound kind
    void ApplyMetronomeSounds()
    {
        // Sets the metronome's title and subtitle from the sound kind. Custom uses the beat and
        // measure sound names, and a kind not listed leaves both unchanged.
        switch (MetronomeSoundsKind)
        {
            case MetronomeSoundsKind.Classic:
                _metronome.SetSubtitle(StringTable2.Get(-1952118232));
                _metronome.SetTitle(StringTable2.Get(-1952118051));
                break;

            case MetronomeSoundsKind.Modern:
                _metronome.SetSubtitle(StringTable2.Get(-1952118058));
                _metronome.SetTitle(StringTable2.Get(-1952118075));
                break;

            // With Custom, the measure sound goes to the subtitle and the beat sound goes to the
            // title.
            case MetronomeSoundsKind.Custom:
                _metronome.SetSubtitle(MetronomeMeasureSound);
                _metronome.SetTitle(MetronomeBeatSound);
                break;
        }
    }

    [Configurable("metronomeSoundsKind")]
    public MetronomeSoundsKind MetronomeSoundsKind
    {
        get { return _metronomeSoundsKind; }
        set { _metronomeSoundsKind = value; }
    }

    [Configurable("metronomeBeatSound")]
    public string MetronomeBeatSound
    {
        get { return _metronomeBeatSound; }
        set { _metronomeBeatSound = value; }
    }

    [Configurable("metronomeMeasureSound")]
    public string MetronomeMeasureSound
    {
        get { return _metronomeMeasureSound; }
        set { _metronomeMeasureSound = value; }
    }

    public PluginWindow GetMetronome()
    {
        return _metronome;
    }

    // Clock source
    public SelectableItemList GetClockSource()
    {
        return GetAudioCore().GetRouteNode();
    }

    /// <summary>
    /// Moves the selection handler from the old route node to the new one before and after
    /// swapping, so only the current node reports selection changes.
    /// </summary>
    public void SetClockSource(SelectableItemList value)
    {
        // Removing the handler first keeps a replaced node from calling back into this object.
        if (GetAudioCore().GetRouteNode() != null)
            GetAudioCore().GetRouteNode().RemoveSelectionChanged(OnClockSourceSelectionChanged);

        GetAudioCore().SetRouteNode(value);

        if (GetAudioCore().GetRouteNode() != null)
            GetAudioCore().GetRouteNode().AddSelectionChanged(OnClockSourceSelectionChanged);

        // Raised after the swap, so handlers that call GetClockSource see the new node.
        if (_clockSourceChanged != null)
            _clockSourceChanged();

        // Run directly because a new node does not raise a selection change of its own; this
        // rebinds the transport to its current selection.
        OnClockSourceSelectionChanged();
    }

    public void AddClockSourceChangedHandler(Action a)
    {
        Action current = _clockSourceChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Combine(initialValue, a);
            current = Interlocked.CompareExchange(ref _clockSourceChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemoveClockSourceChangedHandler(Action a)
    {
        Action current = _clockSourceChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _clockSourceChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    /// <summary>
    /// Backs the event raised in OnClockSourceSelectionChanged whenever the clock source or its
    /// selection changes.
    /// </summary>
    public void AddActiveTransportChangedHandler(Action a)
    {
        Action current = _profilerChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Combine(initialValue, a);
            current = Interlocked.CompareExchange(ref _profilerChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemoveActiveTransportChangedHandler(Action a)
    {
        Action current = _profilerChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _profilerChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    public void AddMetronomeChangedHandler(Action a)
    {
        Action current = _metronomeChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Combine(initialValue, a);
            current = Interlocked.CompareExchange(ref _metronomeChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    public void RemoveMetronomeChangedHandler(Action a)
    {
        Action current = _metronomeChanged;
        Action newValue;
        Action initialValue;
        do
        {
            initialValue = current;
            newValue = (Action)Delegate.Remove(initialValue, a);
            current = Interlocked.CompareExchange(ref _metronomeChanged, newValue, initialValue);
        } while (current != initialValue);
    }

    /// <summary>
    /// Moves the metronome-changed handler to the newly selected transport, raises both change
    /// events, then hands the transport to the metronome.
    /// </summary>
    void OnClockSourceSelectionChanged()
    {
        // Unhooking the old transport first means only the current transport's changes raise
        // metronomeChanged.
        if (_transport != null)
            _transport.RemoveTransportChangedHandler(RaiseMetronomeChanged);

        _transport = GetClockSourceHandle();

        if (_transport != null)
            _transport.AddTransportChangedHandler(RaiseMetronomeChanged);

        if (_profilerChanged != null)
            _profilerChanged();

        RaiseMetronomeChanged();
        // The metronome host is set last and can be null when no route node or selection exists.
        _metronome.SetHost(_transport);
    }

    void RaiseMetronomeChanged()
    {
        if (_metronomeChanged != null)
            _metronomeChanged();
    }

    /// <summary>
    /// Null when no route node is set; otherwise the node's selected item, which may itself be
    /// null.
    /// </summary>
    public HostTransport GetClockSourceHandle()
    {
        if (GetAudioCore().GetRouteNode() == null)
            return null;

        return GetAudioCore().GetRouteNode().GetSelectedItem();
    }

    /// <summary>
    /// Explicit interface members give the profiler the label and depth for the engine handle
    /// registered in the constructor.
    /// </summary>
    string SamplingProfiler.INamedTarget.GetName()
    {
        return Localizer.Localize(StringTable2.Get(-1952118024));
    }

    /// <summary>
    /// A fixed depth for this target; the two graph targets created with the fields use -91 and
    /// -90.
    /// </summary>
    int SamplingProfiler.INamedTarget.GetDepth()
    {
        return -100;
    }

    // Profiler variable formatters
    string FormatHighMemory()
    {
        // Divides by 1048576.0, which is 2^20, so a key of 3145728 formats from 3.0 using the
        // shared format string.
        return (_memoryUsage.HighKey / 1048576.0).ToString(StringTable2.Get(-1952118043));
    }

    string FormatLowMemory()
    {
        return (_memoryUsage.LowKey / 1048576.0).ToString(StringTable2.Get(-1952118043));
    }

    string FormatErrorCount()
    {
        // Counts and indexes use the default integer formatting, so an unset index shows -1.
        return _errorCount.ToString();
    }

    string FormatCpuLoad()
    {
        return _cpuLoad.ToString(StringTable2.Get(-1952118043));
    }

    /// <summary>
    /// Reads the cached value that the refresh paths update, not the engine's live value.
    /// </summary>
    string FormatFirstIndex()
    {
        return _firstIndex.ToString();
    }

    string FormatLastIndex()
    {
        return _lastIndex.ToString();
    }

    // Port attachment
    void AttachOutput(MidiRoutingPlugin port)
    {
        // Output ports attach through the same ProcessBlock entry as input ports and receive both
        // graphs.
        port.ProcessBlock(this, _mainGraph, _monitorGraph);
    }

    void AttachMidiInput(MidiInputTrack port)
    {
        port.Attach(this, _mainGraph);
    }

    void AttachMidiOutput(MidiInputChannel port)
    {
        port.Attach(this, _monitorGraph);
    }

    /// <summary>
    /// Adds the meter state from each qualifying port. Start calls these only after a successful
    /// start, and Stop resets both groups.
    /// </summary>
    void AddInputMeters(MidiRouterNode port)
    {
        _inputMeters.AddAllChildren(port.CreateState());
    }

    void AddOutputMeters(MidiRoutingPlugin port)
    {
        _outputMeters.AddAllChildren(port.CreateState());
    }

    /// <summary>
    /// Scope object returned by BeginActivityScope: construction enters activity and disposal exits
    /// it.
    /// </summary>
    sealed class ActivityScope : IDisposable
    {
        MetronomeSettings _owner;

        public ActivityScope(MetronomeSettings owner)
        {
            _owner = owner;
            _owner.EnterActivity();
        }

        public void Dispose()
        {
            // Each Dispose calls ExitActivity; the owner reference is not cleared afterwards.
            if (_owner != null)
                _owner.ExitActivity();
        }
    }
}
