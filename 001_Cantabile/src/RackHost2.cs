/*
 * Puts one rack into a slot of a document, either as an embedded rack object or as a rack file
 * loaded through the host's document store, and exposes that rack's audio and MIDI ports to the
 * host's routing. Loading goes LoadRack, then HookRack, then RebuildPins, which keeps one binding
 * object per rack MIDI port. OnChanging calls ConnectRack or DisconnectRack depending on run mode,
 * and these only set pending flags that OnRecording then acts on. Preset selection and captured
 * rack values move between the rack and this object's fields through RegisterStateHooks, so they
 * survive unload, reload and save. Per-song-state snapshots go through the nested RackHostState
 * and the IStateful members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using PetaJson;
using Cantabile;
using Cantabile.Racks;

/// <summary>
/// Two rack references are kept apart: EmbeddedRack is the configured embedded rack, and
/// _embeddedRack is whichever rack is currently loaded and running. IsEmbedded, IsExternal and
/// IsEmpty depend only on the first, while routing, ports and state hooks use only the second.
/// </summary>
public sealed class RackHost2 : RoutableObject, IStatefulObject, IStateful<RackHost2.RackHostState>, IPluginHostRoutable, IBindingSource, ILifecycle, IJsonLoaded, IPluginControlSurface
{
    public RackHost2()
        : base()
    {
        _embeddedRack = null;
        _serializedRackState = null;
        // The state store is built from construction onward, so GetStateManager, GetBehaviourFlag
        // and GetExternalBehaviourFlag have an object to work on before any configuration runs.
        _stateManager = new ObjectStateStore<RackHostState>(this, 11, 511);
        // HookRack pushes this starting order to a rack's MIDI assignment priority when it loads,
        // even if SetDisplayOrder was never called.
        _displayOrder = int.MaxValue - 1;
    }

    protected override void OnColorChanged()
    {
        OnModified(false, ModifySource.SlotColor);        // Special case, colour is changed when removed from song and shouldn't set the modified flag 
    }

    protected override void OnHostAttached()
    {
        base.OnHostAttached();
    }

    protected override void OnHostDetaching()
    {
        base.OnHostDetaching();
    }

    // The actual running rack
    private Rack _embeddedRack;
    /// <summary>
    /// Returns the running rack. It is null until LoadRack succeeds and null again after
    /// UnloadRack. For an embedded slot it is the same object as EmbeddedRack once loaded.
    /// </summary>
    public Rack GetLoadedRack()
    {
        return _embeddedRack;
    }

    public override bool NeedsToBeSaved
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// The host null check comes first, so a slot without a host reports no content even if it
    /// holds an embedded rack. With a host, the slot reports content when the host is an ordered
    /// rack or when the slot is embedded.
    /// </summary>
    public bool HasRackContent()
    {
        if (GetHost() == null)
            return false;
        if (GetHost().IsOrderedRack())
            return true;
        if (IsEmbedded())
            return true;
        return false;
    }

    public override bool RoutingEnabled
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Only the configured embedded rack takes the slot's new name. A rack loaded from a file keeps
    /// its own name.
    /// </summary>
    protected override void OnRenamed()
    {
        if (EmbeddedRack != null)
        {
            EmbeddedRack.SetName(ReadName());
        }
        base.OnRenamed();
    }

    private Rack _embeddedRackValue;

    /// <summary>
    /// Assigning EmbeddedRack does not change the running rack; _embeddedRack is only replaced by
    /// LoadRack or UnloadRack, as ReloadRack does around its action. Setting null makes IsEmbedded
    /// false, so the slot switches to file-based behaviour.
    /// </summary>
    [Configurable("embeddedRack")]
    public Rack EmbeddedRack
    {
        get
        {
            return _embeddedRackValue;
        }
        set
        {
            // Detach existing embedded rack?
            if (_embeddedRackValue != null)
            {
                // The old rack's parent link is cleared before the swap, so it no longer points
                // back at this slot once replaced.
                _embeddedRackValue.SetParentRack(null);
            }

            _embeddedRackValue = value;

            // Tell embedded rack it's attached to us
            if (_embeddedRackValue != null)
            {
                _embeddedRackValue.SetName(ReadName());
                _embeddedRackValue.SetParentRack(this);
            }
        }
    }

    private string _requestedRackFilePath;

    /// <summary>
    /// For embedded slots this reads null. Otherwise it reads the loaded rack's own path when one
    /// is loaded, or the requested path when none is. The setter only stores the request. For
    /// example, setting a new path while a rack is loaded still reads back the old path until
    /// ReloadRack's action runs between UnloadRack and LoadRack.
    /// </summary>
    [Configurable("RackFile")]
    public string RackFile
    {
        get 
        {
            if (IsEmbedded())
                return null;

            // If rack has been loaded, then always return the rack file name,
            // otherwise return the requested name
            if (_embeddedRack!=null)
            {
                return _embeddedRack.GetFilePath();
            }

            return _requestedRackFilePath;
        }
        set
        {
            _requestedRackFilePath = value;
        }
    }

    [Configurable("userNotes")]
    private string _userNotes;
    public string GetUserNotes()
    {
        return _userNotes;
    }
    public void SetUserNotes(string value)
    {
        _userNotes = value;
        OnModified(false, ModifySource.RackHostUserNotes);
        OnChanged();
    }

    [Configurable("primaryView")]
    private bool _primaryView = false;
    public bool GetPrimaryView()
    {
        return _primaryView;
    }
    /// <summary>
    /// The equality check also ends the fan-out. When this slot turns true it sets every other
    /// RackHost2 in the host to false, and those already false return at once. With three slots A,
    /// B, C, and B currently primary, setting A true leaves only A primary.
    /// </summary>
    public void SetPrimaryView(bool value)
    {
        if (_primaryView == value)
            return;

        _primaryView = value;

        if (_primaryView && GetHost() != null)
        {
            foreach (var otherPart in GetHost().GetObjects().OfType<RackHost2>().Where(x => x != this))
            {
                otherPart.SetPrimaryView(false);
            }
        }

        OnModified(false, ModifySource.RackHostPrimaryView);
        OnChanged();
    }

    private float _gain = 1f;

    /// <summary>
    /// An empty slot reads 0 whatever _gain holds.
    /// </summary>
    [Configurable("gain")]
    public float Gain
    {
        get
        {
            if (IsEmpty)
                return 0f;
            return _gain;
        }
        set
        {
            // OnModified is raised before the empty check, so it runs for empty slots as well,
            // although nothing is stored for them.
            OnModified(false, ModifySource.RackHostGain);

            // Don't allow setting gain of empty slot
            if (IsEmpty)
                return;

            _gain = value;

            if (_embeddedRack != null)
            {
                // A rack loaded later still gets the stored value, because
                // RegisterStateHooks(true) calls SetVolume(_gain).
                _embeddedRack.SetVolume(value);
            }

            OnChanged();
        }
    }

    private string _serializedRackState = null;

    /// <summary>
    /// Holds the name of the rack's current preset. It is kept up to date by OnCurrentStateChanged
    /// and by RegisterStateHooks(false), and is resolved back to a preset with FindStateByName when
    /// hooks are registered. An empty slot reads an empty string and ignores writes.
    /// </summary>
    [Configurable("rackState")]
    public string RackState
    {
        get
        {
            if (IsEmpty)
                return string.Empty;

            return _serializedRackState;
        }
        set
        {
            if (IsEmpty)
                return;

            _serializedRackState = value;
        }
    }

    /// <summary>
    /// When true, every ChangeState call in this class (RegisterStateHooks, LoadState,
    /// SetRackIndex) adds ResetUnspecifiedControllers to its flags.
    /// </summary>
    [Configurable("resetRackState")]
    private bool _resetRackState;
    public bool GetResetRackState()
    {
        return _resetRackState;
    }
    public void SetResetRackState(bool value)
    {
        _resetRackState = value;
        OnModified(false, ModifySource.RackHostStateReset);
        OnChanged();
    }

    private ValueSource _exportedRackStateValue;

    /// <summary>
    /// While a rack is loaded, reading this captures values live from the rack, so serialization
    /// sees the rack as it is now. Otherwise it returns the last stored capture.
    /// </summary>
    [Configurable("exportedRackState")]
    private ValueSource ExportedRackState
    {
        get
        {
            if (_embeddedRack != null)
            {
                return _embeddedRack.CaptureStates();
            }
            else
            {
                return _exportedRackStateValue;
            }
        }
        set
        {
            if (IsEmpty)
                return;

            _exportedRackStateValue = value;
        }
    }

    /// <summary>
    /// Returns only the stored field, never a live capture. It can lag behind the running rack
    /// until RegisterStateHooks(false) or LoadState refreshes it.
    /// </summary>
    public ValueSource GetExportedState()
    {
        return _exportedRackStateValue;
    }

    /// <summary>
    /// For file-based slots the rack path is stored relative to filePath so it can be re-resolved
    /// in OnFileClosed. Embedded slots clear the relative path, because RackFile is null for them.
    /// </summary>
    public override void OnFileOpened(string filePath)
    {
        // Resolve the rack's file path
        if (IsExternal())
        {
            _rackFileRelativeValue = PathHelpers.MakeRelativeToFile(filePath, RackFile);
        }
        else
        {
            _rackFileRelativeValue = null;
        }

        // Also resolve embedded rack
        if (EmbeddedRack != null)
        {
            EmbeddedRack.NotifyRename(filePath);
        }
    }

    /// <summary>
    /// The relative path is combined with filePath, and RackFile is replaced only if a file exists
    /// there. If none exists, the previous absolute request stays as it was.
    /// </summary>
    public override void OnFileClosed(string filePath)
    {
        // Resolve the full path to the rack
        if (_rackFileRelativeValue != null)
        {
            string newPath = PathHelpers.CombineWithFile(filePath, _rackFileRelativeValue);
            if (File.Exists(newPath))
                RackFile = newPath;
        }

        // Also resolve embedded rack
        if (EmbeddedRack != null)
        {
            EmbeddedRack.NotifyRenamed(filePath);
        }
    }

    /// <summary>
    /// Holds the relative path recorded by OnFileOpened. It is null for embedded slots.
    /// </summary>
    [Configurable("RackFileRelative")]
    private string _rackFileRelativeValue;

    public override RoutableObjectKind GetKind()
    {
        return RoutableObjectKind.RackHost;
    }

    /// <summary>
    /// Licensing gate: an embedded rack needs the AllowEmbeddedRacks edition flag and a file rack
    /// needs AllowRackFiles. LoadRack, IsRoutable, GetRunMode and ChangeRunMode all check this
    /// first.
    /// </summary>
    public bool CanHostRack()
    {
        if (EmbeddedRack != null)
        {
            if (!AppInfo.HasEdition(FeatureFlag.AllowEmbeddedRacks))
                return false;
        }
        else
        {
            if (!AppInfo.HasEdition(FeatureFlag.AllowRackFiles))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns false while not licensed, while no rack is loaded, during ReloadRack (_reloading) or
    /// for an empty slot. Past those checks it clears any load error, even if the run mode then
    /// turns out not to be Running.
    /// </summary>
    public override bool IsRoutable()
    {
        if (!CanHostRack())
            return false;

        if (_embeddedRack == null || _reloading)
            return false;

        if (IsEmpty)
            return false;

        _errorMessage = null;

        return GetRunMode() == RunMode.Running;
    }

    /// <summary>
    /// Set by LoadRack when the host disallows the load, when the slot is empty, or when
    /// acquisition throws. Cleared by UnloadRack, ChangeRunMode and IsRoutable. HasLoadError tests
    /// it for non-null.
    /// </summary>
    private string _errorMessage;

    public bool HasLoadError()
    {
        return _errorMessage != null;
    }

    public string GetLoadError()
    {
        return _errorMessage;
    }

    private int _displayOrder;
    public int GetDisplayOrder()
    {
        return _displayOrder;
    }
    /// <summary>
    /// Only a real change is forwarded, and only to a loaded rack. HookRack applies the current
    /// value when a rack loads later.
    /// </summary>
    public void SetDisplayOrder(int value)
    {
        if (_displayOrder != value)
        {
            _displayOrder = value;
            if (_embeddedRack != null)
            {
                _embeddedRack.GetMidiAssignments().SetPriority(value);
            }
        }
    }

    /// <summary>
    /// Sets the running rack directly without HookRack. No pins are built and no loaded handler is
    /// registered by this call.
    /// </summary>
    internal void AttachRack(Rack value)
    {
        _embeddedRack = value;
    }

    /// <summary>
    /// Keyed by the rack's own port objects, so lookups in the Find methods and ConnectRack need
    /// the same instances that the rack's GetAudioPorts or GetMidiPorts return.
    /// </summary>
    private Dictionary<AudioPort2, ChannelStrip> _channelStrips = new Dictionary<AudioPort2, ChannelStrip>();
    private Dictionary<MidiBindingSource, InputPinBinding> _inputPins = new Dictionary<MidiBindingSource, InputPinBinding>();
    private Dictionary<MidiBindingSource, OutputPinBinding> _outputPins = new Dictionary<MidiBindingSource, OutputPinBinding>();
    /// <summary>
    /// Collects the hook hosts of input pins bound in ConnectRack. HasPendingInputs polls them, and
    /// OnRecording empties the list once a disconnect is pending.
    /// </summary>
    private List<NativeHookHost> _inputHooks = new List<NativeHookHost>();

    /// <summary>
    /// Brings the pin dictionaries in line with the rack's current MIDI ports. An existing binding
    /// is reused, so its wire and hook objects persist across port reloads. A new port gets a fresh
    /// binding, and a vanished port's entry is removed. For example, inputs {A, C} with rack ports
    /// {A in, B out} end as inputs {A} and outputs {B}.
    /// </summary>
    private void RebuildPins()
    {
        foreach (MidiBindingSource o in _embeddedRack.GetMidiPorts())
        {
            if (o.IsInput)
            {
                InputPinBinding info;
                if (!_inputPins.TryGetValue(o, out info))
                {
                    info = new InputPinBinding();
                    _inputPins[o] = info;
                }
            }
            else
            {
                OutputPinBinding info;
                if (!_outputPins.TryGetValue(o, out info))
                {
                    info = new OutputPinBinding();
                    _outputPins[o] = info;
                }
            }
        }

        // ToList materializes the stale keys first, because removing entries from a Dictionary
        // while enumerating it throws InvalidOperationException.
        _inputPins.Where(a => !_embeddedRack.GetMidiPorts().Contains(a.Key)).Select(x => x.Key).ToList().ForEach(a => _inputPins.Remove(a));
        _outputPins.Where(a => !_embeddedRack.GetMidiPorts().Contains(a.Key)).Select(x => x.Key).ToList().ForEach(a => _outputPins.Remove(a));
    }

    /// <summary>
    /// The loaded handler is registered before the first rebuild, so later port changes inside the
    /// rack keep the pin dictionaries in sync.
    /// </summary>
    private void HookRack()
    {
        _embeddedRack.GetMidiAssignments().SetPriority(_displayOrder);
        _embeddedRack.AddLoadedHandler(RebuildPins);
        RebuildPins();
    }

    /// <summary>
    /// Clears the dictionaries and detaches the handler but does not call Unbind on the bindings;
    /// DisconnectRack does that.
    /// </summary>
    private void UnhookRack()
    {
        _inputPins.Clear();
        _outputPins.Clear();
        _embeddedRack.RemoveLoadedHandler(RebuildPins);
    }

    /// <summary>
    /// Returns at once if a rack is already running or the edition forbids hosting. Embedded slots
    /// take their configured rack from the document store. File slots need the host to allow it and
    /// the slot to be non-empty. Otherwise the requested path is acquired and hooked.
    /// </summary>
    internal void LoadRack()
    {
        if (_embeddedRack != null || !CanHostRack())
            return;

        if (IsEmbedded())
        {
            // The embedded rack is acquired from the store before it becomes the running rack, so
            // UnloadRack's ReleaseItem for the embedded path has an acquisition to match.
            HostController.GetInstance().GetDocumentStore().AcquireDocument(_embeddedRackValue, null);
            _embeddedRack = _embeddedRackValue;
            HookRack();
            return;
        }

        // The error message is set and the method stops when the host reports that it does not
        // include embedded objects.
        if (!GetHost().IncludesEmbeddedObjects())
        {
            _errorMessage = Localizer.Localize(StringTable2.cca(-1952157142));
            OnChanged();
            return;
        }

        _errorMessage = null;

        if (IsEmpty)
        {
            _errorMessage = Localizer.Localize(StringTable2.cca(-1952156933));
            OnChanged();
            return;
        }

        // If AcquireItem throws, _embeddedRack stays null and the exception message becomes the
        // load error, so callers such as ChangeRunMode and OnConfigured do not see the exception.
        try
        {
            _embeddedRack = HostController.GetInstance().GetDocumentStore().AcquireItem<Rack>(_requestedRackFilePath, null);

            HookRack();

            OnChanged();
        }
        catch (Exception x)
        {
            _errorMessage = x.Message;
        }
    }

    /// <summary>
    /// Each rack acquired in LoadRack is handed back here with ReleaseItem after its handlers are
    /// removed. The embedded path returns before the error message is cleared.
    /// </summary>
    internal void UnloadRack()
    {
        if (_embeddedRack == null)
            return;

        if (IsEmbedded())
        {
            UnhookRack();
            HostController.GetInstance().GetDocumentStore().ReleaseItem(_embeddedRack, null);
            _embeddedRack = null;
            return;
        }

        if (!IsEmpty)
        {
            UnhookRack();
            HostController.GetInstance().GetDocumentStore().ReleaseItem(_embeddedRack, null);
            _embeddedRack = null;
        }
        _errorMessage = null;
    }

    private bool _reloading;

    /// <summary>
    /// Swaps the running rack in a fixed order: flag reloading, capture state from the old rack,
    /// unload, run the caller's action, load, reapply state, clear the flag. The action therefore
    /// runs while no rack is loaded, and any RackFile or EmbeddedRack change it makes is what
    /// LoadRack picks up.
    /// </summary>
    public void ReloadRack(bool resetStateAndMIDIBindings, Action action)
    {
        // Save current rack
        var oldRackFile = _embeddedRack;

        if (GetHost().GetChangeBatch() != null)
        {
            GetHost().GetChangeBatch().BeginBatch(StringTable2.cca(-1952157021));
        }
        // While _reloading is true, IsRoutable returns false. The flag change is wrapped in a
        // change batch when the host has one.
        _reloading = true;
        if (GetHost().GetChangeBatch() != null)
        {
            GetHost().GetChangeBatch().EndBatch();
        }

        // Unregistering captures the old rack's values and preset name into the fields before
        // unloading, so RegisterStateHooks(true) can apply them to the new rack.
        RegisterStateHooks(false);
        UnloadRack();
        action();
        LoadRack();

        // With reset requested, captured values are dropped and the selected preset becomes
        // whatever the new rack already has current, or null if it has none. The following
        // RegisterStateHooks(true) therefore reselects that preset instead of the old one.
        if (resetStateAndMIDIBindings)
        {
            _exportedRackStateValue = null;
            _serializedRackState = _embeddedRack == null || _embeddedRack.GetCurrentState() == null ? null : _embeddedRack.GetCurrentState().GetName();
        }

        // Re-apply state
        RegisterStateHooks(true);

        if (GetHost().GetChangeBatch() != null)
        {
            GetHost().GetChangeBatch().BeginBatch(StringTable2.cca(-1952156860));
        }
        _reloading = false;
        if (GetHost().GetChangeBatch() != null)
        {
            GetHost().GetChangeBatch().EndBatch();
        }

        // Rename the slot after the rack file if the name is free
        if (RackFile != null)
        {
            // The slot takes the file's name without its extension. For example, RackFile
            // C:\Racks\Piano.rack gives Piano, and the rename happens only if the slot has a
            // different name and no other rack host in the document is called Piano.
            var newToken = System.IO.Path.GetFileNameWithoutExtension(RackFile);
            if (newToken != ReadName())
            {
                var document = GetHost() as RackDocument;
                if (document.FindObject(RoutableObjectKind.RackHost, newToken) == null)
                {
                    document.RenameItem(this, newToken);
                }
            }
        }

        OnModified(false, ModifySource.RackHostReload);
        OnChanged();

        // Notify of rack change so the selected rack can be updated accordingly
        HostController.GetInstance().OnGlobalRackSwapped(oldRackFile, _embeddedRack);
    }

    private bool _stateHooksRegistered;

    /// <summary>
    /// The register flag is stored before the null check, so OnBeforeSave sees it even when no rack
    /// is loaded. The work runs inside the host's RunSuspended. Registering applies stored values
    /// and preset, then subscribes, attaches and sets volume. Unregistering captures values, then
    /// detaches.
    /// </summary>
    public void RegisterStateHooks(bool register)
    {
        _stateHooksRegistered = register;
        if (_embeddedRack == null)
            return;

        GetHost().RunSuspended(() =>
        {
            if (register)
            {
                // Apply desired state
                if (_embeddedRack.SongControlled)
                {
                    _embeddedRack.RestoreStates(_exportedRackStateValue);
                    // Captured values are restored before the preset change, and
                    // WaitForAudioThread is included. This only happens for racks marked
                    // SongControlled; other racks are subscribed without having state applied.
                    _embeddedRack.ChangeState(
                        _embeddedRack.FindStateByName(_serializedRackState),
                        MakeCurrentFlags.Defaults |
                        (_resetRackState ? MakeCurrentFlags.ResetUnspecifiedControllers : MakeCurrentFlags.None) |
                        MakeCurrentFlags.WaitForAudioThread
                    );
                }

                // Watch for changes to rack state
                _embeddedRack.SubscribeCurrentStateChanged(OnCurrentStateChanged);
                _embeddedRack.AddModifiedHandler(OnRackModified);
                _embeddedRack.SubscribeStateChanged(OnStateChanged);
                _embeddedRack.SetHostRack(this);
                _embeddedRack.SetVolume(_gain);
                return;
            }

            // Capture happens before the handlers are removed, so the fields hold the rack's
            // values as they stood at detach time.
            _exportedRackStateValue = _embeddedRack.CaptureStates();
            _serializedRackState = _embeddedRack.GetCurrentState() == null ? null : _embeddedRack.GetCurrentState().GetName();
            _embeddedRack.SetHostRack(null);
            _embeddedRack.UnsubscribeStateChanged(OnStateChanged);
            _embeddedRack.UnsubscribeCurrentStateChanged(OnCurrentStateChanged);
            _embeddedRack.RemoveModifiedHandler(OnRackModified);
        });
    }

    /// <summary>
    /// _loaded stops ConnectRack and DisconnectRack from repeating their work. The two pending
    /// flags are set by those methods, acted on in OnRecording and cleared at the start of
    /// OnChanging.
    /// </summary>
    private bool _loaded;
    private bool _needsConnect;
    private bool _needsDisconnect;
    private float _masterLevel = 1f;

    /// <summary>
    /// Activates the rack in the store for non-empty slots and binds every rack MIDI port to its
    /// binding from RebuildPins. It then builds one channel strip per audio input port and applies
    /// the master level.
    /// </summary>
    private void ConnectRack()
    {
        if (_embeddedRack != null && !_loaded)
        {
            if (!IsEmpty)
            {
                HostController.GetInstance().GetDocumentStore().ActivateItem(_embeddedRack);
            }
            _loaded = true;

            foreach (MidiBindingSource port in _embeddedRack.GetMidiPorts())
            {
                if (port.IsInput)
                {
                    InputPinBinding info;
                    if (_inputPins.TryGetValue(port, out info))
                    {
                        info.Bind(_embeddedRack, port);
                        _inputHooks.Add(info.GetValue());
                    }
                    else
                    {
                        // A port with no entry in the pin dictionaries means RebuildPins has not
                        // run for the rack's current ports, and connecting stops with an
                        // exception.
                        throw new InvalidOperationException(StringTable2.cca(-1952156817) + (port.Name ?? StringTable2.cca(-1952156926)) + StringTable2.cca(-1952156879));
                    }
                }
                else
                {
                    OutputPinBinding info;
                    if (_outputPins.TryGetValue(port, out info))
                    {
                        info.Bind(_embeddedRack, port);
                    }
                    else
                    {
                        throw new InvalidOperationException(StringTable2.cca(-1952156896) + (port.Name ?? StringTable2.cca(-1952156926)) + StringTable2.cca(-1952156879));
                    }
                }
            }

            // Strips are rebuilt on every connect because DisposeSends, run after a disconnect,
            // disposes each strip's group.
            _channelStrips.Clear();
            foreach (AudioPort2 port in _embeddedRack.GetAudioPorts().Where(x => x.IsInput))
            {
                _channelStrips[port] = new ChannelStrip(GetHostInfo(), _embeddedRack, port, this);
            }

            // For an empty slot the host's rack volume is stored into _masterLevel, so the next
            // call applies that same value. For example, a host volume of 0.5 yields 0.5 twice.
            // Non-empty slots reapply the previously stored level, which starts at 1.
            if (IsEmpty)
            {
                var hostRack = (Rack)GetHost();
                SetMasterLevel(hostRack.GetVolume());
            }
            SetMasterLevel(_masterLevel);
            _needsConnect = true;
        }
    }

    /// <summary>
    /// The level is kept even when there are no strips, so the next ConnectRack applies it.
    /// </summary>
    public void SetMasterLevel(float value)
    {
        _masterLevel = value;
        foreach (var o in _channelStrips.Values)
        {
            // Strips whose group was disposed return null here and are skipped.
            if (o.GetStrip() != null)
                o.GetStrip().SetGain(value);
        }
    }

    /// <summary>
    /// Does nothing unless ConnectRack ran. The bindings are unbound and the rack deactivated now,
    /// but the send teardown is left to OnRecording through _needsDisconnect.
    /// </summary>
    private void DisconnectRack()
    {
        if (_loaded)
        {
            EnumerableExtensions2.ForEach(_channelStrips.Values, x => x.BindStrip());
            EnumerableExtensions2.ForEach(_inputPins.Values, x => x.Unbind());
            EnumerableExtensions2.ForEach(_outputPins.Values, x => x.Unbind());

            if (!IsEmpty)
            {
                HostController.GetInstance().GetDocumentStore().DeactivateItem(_embeddedRack, true);
            }

            _loaded = false;
            _needsDisconnect = true;
        }
    }

    /// <summary>
    /// Stored mode, starting as Running. SetRunMode writes it without notifications or an undo
    /// record, unlike ChangeRunMode.
    /// </summary>
    [Configurable("runMode")]
    private RunMode _runMode = RunMode.Running;

    internal void SetRunMode(RunMode value)
    {
        _runMode = value;
    }

    /// <summary>
    /// Reports Unloaded for an unlicensed or empty slot whatever mode is stored.
    /// </summary>
    public RunMode GetRunMode()
    {
        if (!CanHostRack())
            return RunMode.Unloaded;

        if (IsEmpty)
            return RunMode.Unloaded;

        return _runMode;
    }

    /// <summary>
    /// Changes mode with undo recording and notifications. The host's RecordChange is called before
    /// the field changes, so the prior mode is what gets recorded. Marking dirty casts the host to
    /// RackDocument.
    /// </summary>
    public void ChangeRunMode(RunMode value)
    {
        if (!CanHostRack())
            return;

        if (IsEmpty)
            return;

        // The enum's default value is rejected with an exception instead of being stored.
        if (value == default(RunMode))
            throw new InvalidOperationException(StringTable2.cca(-1952156682));

        // A request for the mode already stored is ignored, unless a load error is present. A
        // retry with the same mode after a failed load still clears the error and tries LoadRack
        // again.
        if (_runMode == value && !HasLoadError())
            return;

        _errorMessage = null;

        if (_embeddedRack == null)
            LoadRack();

        if (GetHost() != null)
        {
            GetHost().RecordChange(StringTable2.cca(-1952156775));
            _runMode = value;
            GetHost().NotifyContentChanged();
        }
        else
        {
            _runMode = value;
        }

        OnChanged();
        OnModified(false, ModifySource.RackHostRunMode);

        if (GetHost() != null)
        {
            ((RackDocument)GetHost()).MarkDirty();
        }
    }

    /// <summary>
    /// IsExternal is the plain complement of IsEmbedded, so an empty slot also counts as external.
    /// </summary>
    public bool IsEmbedded()
    {
        return EmbeddedRack != null;
    }

    public bool IsExternal()
    {
        return !IsEmbedded();
    }

    /// <summary>
    /// True only for a slot that has a host and no embedded rack, where the host answers IsAdaRack.
    /// Gain, RackState, the state methods, the Find methods and the port lists treat such a slot as
    /// having nothing to offer.
    /// </summary>
    private bool IsEmpty
    {
        get
        {
            return !IsEmbedded() && GetHost() != null && GetHost().IsAdaRack();
        }
    }

    /// <summary>
    /// The index and scene arguments are not used; the current preset is re-read through
    /// OnCurrentStateChanged.
    /// </summary>
    private void OnStateChanged(int index, Scene state)
    {
        OnCurrentStateChanged(null);
    }

    /// <summary>
    /// Null-conditionals give a null name when no rack is loaded or the rack has no current preset.
    /// The modified flag is raised only for non-empty slots.
    /// </summary>
    private void OnCurrentStateChanged(Scene state)
    {
        // Keep track of rack state
        _serializedRackState = _embeddedRack?.GetCurrentState()?.GetName();
        OnChanged();

        if (!IsEmpty)
        {
            OnModified(false, ModifySource.RackHostRackState);
        }
    }

    private void OnRackModified()
    {
        OnChanged();
    }

    /// <summary>
    /// Only file-loaded racks count, and only while the rack reports its modified flag.
    /// </summary>
    public bool HasEditableRack()
    {
        return _embeddedRack != null && !IsEmbedded() && _embeddedRack.IsModifiedFlag();
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so hooks are registered for an embedded slot, or for a
    /// non-empty file slot whose host, cast to SongProject, is locked. The cast is reached only in
    /// that second case.
    /// </summary>
    public override void OnConfigured()
    {
        LoadRack();
        if (IsEmbedded() || !IsEmpty && ((SongProject)GetHost()).IsLocked())
        {
            RegisterStateHooks(true);
        }
        base.OnConfigured();
    }

    /// <summary>
    /// Unregistering pulls the rack's live values and preset name into the fields before they are
    /// written. It also detaches the rack's handlers.
    /// </summary>
    public override void OnBeforeSave()
    {
        if (_stateHooksRegistered)
        {
            RegisterStateHooks(false);
        }
    }

    /// <summary>
    /// The global swap notice is sent with the current rack as the old one and null as the new one,
    /// before the rack is released.
    /// </summary>
    public override void OnAfterLoad()
    {
        base.OnAfterLoad();
        HostController.GetInstance().OnGlobalRackSwapped(_embeddedRack, null);
        UnloadRack();
    }

    /// <summary>
    /// Pending flags are cleared first, so OnRecording only acts on a connect or disconnect made
    /// during this pass. The raw _runMode is used here, not GetRunMode.
    /// </summary>
    public override void OnChanging()
    {
        base.OnChanging();
        _needsConnect = false;
        _needsDisconnect = false;

        if (IsEnabled())
        {
            if (_embeddedRack != null && _runMode != RunMode.Running)
            {
                DisconnectRack();
            }

            if (_embeddedRack != null && _runMode == RunMode.Running)
            {
                ConnectRack();
            }
        }
    }

    /// <summary>
    /// Enabling connects straight away when a rack is loaded and the stored mode is Running.
    /// OnChanging does the same check only while enabled.
    /// </summary>
    public override void Enable()
    {
        base.Enable();
        if (_embeddedRack != null && _runMode == RunMode.Running)
        {
            ConnectRack();
        }
    }

    /// <summary>
    /// Calls DisconnectRack unconditionally; it does nothing when no connection is active.
    /// </summary>
    public override void OnUpdated()
    {
        base.OnUpdated();
        DisconnectRack();
    }

    public override void OnRecording()
    {
        // Pending connections and disconnections are applied here, then the flags set by
        // ConnectRack and DisconnectRack are left for OnChanging to clear.
        if (_needsConnect)
        {
            // The input wires are added to their ports' root hooks and the strips' sends are
            // created now, after ConnectRack has bound everything in OnChanging.
            EnumerableExtensions2.ForEach(_inputPins.Values, x => x.Connect());
            EnumerableExtensions2.ForEach(_outputPins.Values, x => x.Refresh());
            EnumerableExtensions2.ForEach(_channelStrips.Values, x => x.CreateSends());
        }
        if (_needsDisconnect)
        {
            // DisposeSends also disposes each strip's group, so FindDevice and SetMasterLevel see
            // null strips until the next ConnectRack rebuilds them.
            EnumerableExtensions2.ForEach(_channelStrips.Values, x => x.DisposeSends());
            _inputHooks.Clear();
        }
        base.OnRecording();
    }

    /// <summary>
    /// Resolves a name to a rack audio output port and returns that port's primary bus node. Names
    /// the rack does not have fall through to the base lookup.
    /// </summary>
    public override AudioNode FindAudioNode(string name)
    {
        if (IsEmpty)
            return null;

        if (_embeddedRack != null)
        {
            var port = _embeddedRack.GetAudioPorts().FirstOrDefault(x => !x.IsInput && x.Name == name);
            if (port != null)
            {
                return port.GetPrimaryBusAsBai();
            }
        }

        return base.FindAudioNode(name);
    }

    /// <summary>
    /// Maps a rack audio input name to its channel strip group. Unlike the other lookups it has no
    /// empty-slot check, and it returns null after DisposeSends.
    /// </summary>
    public override MixerChannelGroup FindDevice(string name)
    {
        if (_embeddedRack != null)
        {
            var port = _embeddedRack.GetAudioPorts().FirstOrDefault(x => x.IsInput && x.Name == name);
            if (port != null && _channelStrips.ContainsKey(port))
            {
                return _channelStrips[port].GetStrip();
            }
        }

        return base.FindDevice(name);
    }

    /// <summary>
    /// A rack MIDI output port name resolves to the ConnectionNode of its output binding. Ports
    /// without a binding fall through to the base lookup.
    /// </summary>
    public override ConnectionNode FindChild(string name)
    {
        if (IsEmpty)
            return null;

        if (_embeddedRack != null)
        {
            var port = _embeddedRack.GetMidiPorts().FirstOrDefault(x => !x.IsInput && x.Name == name);
            if (port != null && _outputPins.ContainsKey(port))
            {
                return _outputPins[port].GetSink();
            }
        }

        return base.FindChild(name);
    }

    /// <summary>
    /// Same port search as FindChild, but returns the binding's ChildCollectionHost instead of its
    /// node.
    /// </summary>
    public override ChildCollectionHost FindInput(string name)
    {
        if (IsEmpty)
            return null;

        if (_embeddedRack != null)
        {
            var port = _embeddedRack.GetMidiPorts().FirstOrDefault(x => !x.IsInput && x.Name == name);
            if (port != null && _outputPins.ContainsKey(port))
            {
                return _outputPins[port].GetPort();
            }
        }

        return base.FindInput(name);
    }

    /// <summary>
    /// A rack MIDI input port name resolves to that input binding's hook host, the same object
    /// ConnectRack adds to _inputHooks.
    /// </summary>
    public override NativeHookHost FindHook(string name)
    {
        if (_embeddedRack != null)
        {
            var port = _embeddedRack.GetMidiPorts().FirstOrDefault(x => x.IsInput && x.Name == name);
            if (port != null && _inputPins.ContainsKey(port))
            {
                return _inputPins[port].GetValue();
            }
        }

        return base.FindHook(name);
    }

    /// <summary>
    /// The four name lists split the rack's ports: backup are audio outputs, auxiliary are audio
    /// inputs, primary are MIDI outputs and secondary are MIDI inputs. The output lists are
    /// suppressed for empty slots. Each is a lazy query read at enumeration time.
    /// </summary>
    public override IEnumerable<string> GetBackupPorts(bool accurate)
    {
        if (_embeddedRack != null && !IsEmpty)
        {
            return _embeddedRack.GetAudioPorts().Where(b => !b.IsInput).Select(x => x.Name);
        }
        return base.GetBackupPorts(accurate);
    }

    public override IEnumerable<string> GetAuxiliaryPorts(bool accurate)
    {
        if (_embeddedRack != null)
        {
            return _embeddedRack.GetAudioPorts().Where(b => b.IsInput).Select(x => x.Name);
        }
        return base.GetAuxiliaryPorts(accurate);
    }

    public override IEnumerable<string> GetPrimaryPorts(bool accurate)
    {
        if (_embeddedRack != null && !IsEmpty)
        {
            return _embeddedRack.GetMidiPorts().Where(b => !b.IsInput).Select(x => x.Name);
        }
        return base.GetPrimaryPorts(accurate);
    }

    public override IEnumerable<string> GetSecondaryPorts(bool accurate)
    {
        if (_embeddedRack != null)
        {
            return _embeddedRack.GetMidiPorts().Where(b => b.IsInput).Select(x => x.Name);
        }
        return base.GetSecondaryPorts(accurate);
    }

    /// <summary>
    /// The four label methods filter rack ports with ChannelDescriptor.FilterByName, pick the first
    /// port of the wanted direction and return that port's own name. Without a match they defer to
    /// the base class.
    /// </summary>
    public override string GetPortLabel(string name)
    {
        if (_embeddedRack != null)
        {
            var port = ChannelDescriptor.FilterByName<AudioPort2>(_embeddedRack.GetAudioPorts(), name).FirstOrDefault(o => !o.IsInput);
            if (port != null)
            {
                return port.Name;
            }
        }

        return base.GetPortLabel(name);
    }

    public override string GetAuxiliaryLabel(string name)
    {
        if (_embeddedRack != null)
        {
            var port = ChannelDescriptor.FilterByName<AudioPort2>(_embeddedRack.GetAudioPorts(), name).FirstOrDefault(o => o.IsInput);
            if (port != null)
            {
                return port.Name;
            }
        }

        return base.GetAuxiliaryLabel(name);
    }

    public override string GetInputLabel(string name)
    {
        if (IsEmpty)
            return null;

        if (_embeddedRack != null)
        {
            var port = ChannelDescriptor.FilterByName<MidiBindingSource>(_embeddedRack.GetMidiPorts(), name).FirstOrDefault(o => !o.IsInput);
            if (port != null)
            {
                return port.Name;
            }
        }
        return base.GetInputLabel(name);
    }

    public override string GetOutputLabel(string name)
    {
        if (_embeddedRack != null)
        {
            var port = ChannelDescriptor.FilterByName<MidiBindingSource>(_embeddedRack.GetMidiPorts(), name).FirstOrDefault(o => o.IsInput);
            if (port != null)
            {
                return port.Name;
            }
        }
        return base.GetOutputLabel(name);
    }

    //CopySupport
    string IStateful<RackHostState>.ObjectKindName
    {
        get
        {
            return "Rack Host";
        }
    }

    /// <summary>
    /// Snapshots the slot's settings for a song state. Empty slots give null. The rack's values are
    /// captured into the snapshot only when behaviour flag 8 is set and a rack is loaded.
    /// </summary>
    RackHostState IStateful<RackHostState>.SaveState(FlagSet flags)
    {
        if (IsEmpty)
            return null;

        var state = new RackHostState()
        {
            RunMode = GetRunMode(),
            SelectedState = RackState,
            ResetRackState = GetResetRackState(),
            OutputGain = Gain,
            SlotColor = Color,
            UserNotes = GetUserNotes(),
            Solo = GetSoloEnabled(),
            SoloControl = GetSoloControlEnabled(),
        };
        if (_stateManager.GetBehaviourFlag(8) && _embeddedRack != null)
        {
            state.ExportedState = _embeddedRack.CaptureStates();
        }

        return state;
    }

    /// <summary>
    /// A missing state starts with SavedBehaviour 0 and default field values.
    /// </summary>
    RackHostState IStateful<RackHostState>.CreateMissingState()
    {
        return new RackHostState() { SavedBehaviour = 0 };
    }

    /// <summary>
    /// The flag numbers match GetBehaviourSettings: 1 run mode, 2 selected preset, 4 gain, 8 preset
    /// state, 16 notes, 32 colour, 128 solo control, 256 solo. A flag that is absent leaves its
    /// setting untouched.
    /// </summary>
    void IStateful<RackHostState>.LoadState(RackHostState state, FlagSet flags)
    {
        if (IsEmpty)
            return;

        // Without flag 1 the current mode is reapplied, and ChangeRunMode ignores that unless a
        // load error exists.
        var newRunMode = GetRunMode();
        if (flags.Contains(1))
        {
            newRunMode = state.RunMode;
        }

        if (flags.Contains(256))
        {
            _solo = state.Solo;
        }
        if (flags.Contains(128))
        {
            _soloControl = state.SoloControl;
        }

        // If new state is suspended, need to set run mode first so any state we need to apply is applied
        // while also suspended.
        if (newRunMode == RunMode.Suspended)
        {
            ChangeRunMode(newRunMode);
        }

        // State name?
        Scene selectedState = null;
        ValueSource exportedState = null;
        // The preset name and reset option are stored even when no rack is loaded, so
        // RegisterStateHooks can apply them later. The scene is looked up only when a rack is
        // present.
        if (flags.Contains(2))
        {
            _serializedRackState = state.SelectedState;
            _resetRackState = state.ResetRackState;
            OnChanged();

            if (_embeddedRack != null)
            {
                selectedState = _embeddedRack.FindStateByName(state.SelectedState);
            }
        }

        // Rack state?
        if (flags.Contains(8))
        {
            // Flag 8 replaces the stored captured values, including with null.
            _exportedRackStateValue = state.ExportedState;
            exportedState = state.ExportedState;
        }

        // Apply state
        if (_embeddedRack != null && _embeddedRack.SongControlled)
        {
            // The apply also runs when only the stored reset option is true, even if flags 2 and 8
            // were not requested.
            if (selectedState != null || exportedState != null || _resetRackState)
            {
                _embeddedRack.RestoreStates(exportedState);
                _embeddedRack.ChangeState(
                    selectedState,
                    MakeCurrentFlags.Defaults | (_resetRackState ? MakeCurrentFlags.ResetUnspecifiedControllers : MakeCurrentFlags.None) | MakeCurrentFlags.WaitForAudioThread);
            }
        }

        // Restore run mode
        if (newRunMode != RunMode.Suspended)
        {
            // A non-suspended mode is applied after the preset and values, while a suspended mode
            // was applied earlier so those changes happen under suspension.
            ChangeRunMode(newRunMode);
        }

        // Restore gain
        if (flags.Contains(4))
        {
            Gain = state.OutputGain;
        }

        // Restore user notes?
        if (flags.Contains(16))
        {
            SetUserNotes(state.UserNotes);
        }

        // Restore color
        if (flags.Contains(32))
        {
            Color = state.SlotColor;
        }
    }

    /// <summary>
    /// Copies the flagged settings from other into result and leaves unflagged ones as they were.
    /// Captured values are deep-copied, so result and other do not share one ValueSource, and a
    /// null source copies as null.
    /// </summary>
    void IStateful<RackHostState>.MergeStates(RackHostState result, RackHostState other, FlagSet flags)
    {
        if (flags.Contains(8))
        {
            // Clone patch state
            if (other.ExportedState != null)
            {
                result.ExportedState = Serializer.DeepCopy<ValueSource>(other.ExportedState);
            }
            else
                result.ExportedState = null;
        }
        if (flags.Contains(1))
        {
            // Run mode
            result.RunMode = other.RunMode;
        }
        if (flags.Contains(2))
        {
            // Selected state
            result.SelectedState = other.SelectedState;
        }
        if (flags.Contains(4))
        {
            // Gain
            result.OutputGain = other.OutputGain;
        }
        if (flags.Contains(16))
        {
            // User notes
            result.UserNotes = other.UserNotes;
        }
        if (flags.Contains(32))
        {
            // color
            result.SlotColor = other.SlotColor;
        }
        if (flags.Contains(128))
        {
            result.SoloControl = other.SoloControl;
        }
        if (flags.Contains(256))
        {
            result.Solo = other.Solo;
        }
    }

    /// <summary>
    /// Modification from the state manager is forwarded to the host document with its own
    /// ModifySource.
    /// </summary>
    void IStateful<RackHostState>.SetModified(bool flag)
    {
        GetHost().MarkModified(flag, ModifySource.RackHostStateManager);
    }
    
    /// <summary>
    /// Identifies the slot by UniqueId, whereas the binding name in GetStoredName uses the editable
    /// name.
    /// </summary>
    public string GetStateTitle()
    {
        return string.Format("<RackHost {0}>", UniqueId);
    }

    [Configurable("stateManager", IsRequired = true)]
    private ObjectStateStore<RackHostState> _stateManager;

    /// <summary>
    /// Empty slots offer no behaviours. Preset, preset state and gain are listed only while a
    /// loaded rack is SongControlled, which mirrors when LoadState can apply them.
    /// </summary>
    IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
    {
        if (IsEmpty)
            yield break;

        yield return new IndexedText(1, Localizer.Localize("Run Mode"));
        yield return new IndexedText(256, Localizer.Localize("Solo"));
        yield return new IndexedText(128, Localizer.Localize("SoloControl"));

        if (_embeddedRack != null && _embeddedRack.SongControlled)
        {
            yield return new IndexedText(2, Localizer.Localize("Selected Preset"));
            yield return new IndexedText(8, Localizer.Localize("Preset State"));
            yield return new IndexedText(4, Localizer.Localize("Gain"));
        }
        yield return new IndexedText(16, Localizer.Localize("User Notes"));
        yield return new IndexedText(32, Localizer.Localize("Color"));
    }

    IStateManager IStatefulObject.GetStateManager()
    {
        return _stateManager;
    }

    string IStatefulObject.GetObjectKindName()
    {
        return Localizer.Localize(StringTable2.cca(-1952059743));
    }

    RackDocument IStatefulObject.GetDocument()
    {
        return GetHost() as RackDocument;
    }

    // Implementation
    private IEnumerable<ILifecycle> _AllPEs
    {
        get
        {
            // Recomputed on every access from the current pin bindings, so the lifecycle methods
            // below act on the wires present at that moment.
            return _inputPins.Values.Select(a => a.GetNode())
                .Concat(_outputPins.Values.Select(a => a.GetNode()));
        }
    }

    void ILifecycle.WhenComplete(Action fn)
    {
        EnumerableExtensions3.WhenAllComplete(_AllPEs, fn);
    }

    void ILifecycle.Release()
    {
        EnumerableExtensions3.ReleaseAll(_AllPEs);
    }

    void ILifecycle.Start()
    {
        EnumerableExtensions3.StartAll(_AllPEs);
    }

    /// <summary>
    /// True for the same slot object, or when the running rack reports that it contains the other
    /// host. Without a loaded rack only identity matches.
    /// </summary>
    public bool IsSameHost(RackHost2 other)
    {
        if ((object)other == this)
            return true;

        if (_embeddedRack == null)
            return false;

        return _embeddedRack.ContainsRack(other);
    }

    /// <summary>
    /// True when other is the running rack itself or is contained in it. With no loaded rack, a
    /// null argument still matches by identity.
    /// </summary>
    public bool IsSameRack(Rack other)
    {
        if ((object)other == _embeddedRack)
            return true;

        if (_embeddedRack == null)
            return false;

        return _embeddedRack.ContainsRack(other);
    }

    /// <summary>
    /// ORs every hook host's IsActive without stopping early. It reports false when no rack is
    /// loaded, even if hooks remain in the list.
    /// </summary>
    public bool HasPendingInputs()
    {
        if (_embeddedRack == null)
            return false;

        bool result = false;
        for (int i = _inputHooks.Count - 1; i >= 0; i--)
        {
            result |= _inputHooks[i].IsActive();
        }

        return result;
    }

    /// <summary>
    /// Holds when GetTemplatePath() compares equal to ActivityState.Active or when the rack reports
    /// modified children.
    /// </summary>
    public bool HasActiveRack()
    {
        if (_embeddedRack == null)
            return false;

        bool result = _embeddedRack.GetTemplatePath() == ActivityState.Active;
        result |= _embeddedRack.HasModifiedChildren();
        return result;
    }

    /// <summary>
    /// Takes the gain router of the rack's first output, or null without a rack.
    /// </summary>
    public AudioOutput2 GetSongSource()
    {
        if (_embeddedRack != null)
            return _embeddedRack.GetFirstOutput().GetGainRouter();
        return null;
    }

    string IBindingSource.GetStoredName()
    {
        return string.Format("<RackHost {0}>", ReadName());
    }

    string IBindingSource.GetBindingDisplayName()
    {
        return ReadName();
    }

    IEnumerable<string> IBindingSource.GetBindingAliases()
    {
        yield break;
    }

    bool IBindingSource.__n7b1c92a38126d36a3ff79155()
    {
        return AppInfo.HasEdition(FeatureFlag.PluginParameterReadback);
    }

    bool IBindingSource.CanBindAsTarget()
    {
        return true;
    }

    /// <summary>
    /// Counts the rack's presets, giving 0 without a rack, which also makes SetRackIndex do nothing
    /// then.
    /// </summary>
    public int GetRackCount()
    {
        if (_embeddedRack != null)
            return _embeddedRack.GetStates().Count;
        return 0;
    }

    /// <summary>
    /// Gives the position of the current preset in the rack's preset list, or 0 when no rack is
    /// loaded.
    /// </summary>
    public int GetRackIndex()
    {
        if (_embeddedRack == null)
            return 0;
        return _embeddedRack.GetStates().IndexOf(_embeddedRack.GetCurrentState());
    }

    /// <summary>
    /// Out-of-range indexes are ignored. With 4 presets, 0 to 3 switch the preset and 4 or -1 do
    /// nothing. The switch uses the same flags as the other ChangeState calls, including the stored
    /// reset option.
    /// </summary>
    public void SetRackIndex(int value)
    {
        if (value >= 0 && value < GetRackCount())
        {
            _embeddedRack.ChangeState(
                _embeddedRack.GetStates()[value],
                MakeCurrentFlags.Defaults | (_resetRackState ? MakeCurrentFlags.ResetUnspecifiedControllers : MakeCurrentFlags.None) | MakeCurrentFlags.WaitForAudioThread);
        }
    }

    string IPluginControlSurface.GetDisplayName()
    {
        return ReadName();
    }

    string IPluginControlSurface.GetNotes()
    {
        return GetUserNotes();
    }

    string IPluginControlSurface.GetStateName()
    {
        return RackState;
    }

    float IPluginControlSurface.GetPan()
    {
        return 0f;
    }

    void IPluginControlSurface.SetPan(float value)
    {
    }

    float IPluginControlSurface.GetBalance()
    {
        return 0f;
    }

    void IPluginControlSurface.SetBalance(float value)
    {
    }

    float IPluginControlSurface.GetWidth()
    {
        return 0f;
    }

    void IPluginControlSurface.SetWidth(float value)
    {
    }

    float IPluginControlSurface.GetLevel()
    {
        return 1f;
    }

    void IPluginControlSurface.SetLevel(float value)
    {
    }

    int IBindingSource.GetIndexLevelCount()
    {
        return 0;
    }

    private ItemEditorAdapter _pluginHandler;

    /// <summary>
    /// One adapter is created on first use and returned for every later call, whatever indexes are
    /// passed.
    /// </summary>
    BindingSource IBindingSource.ResolveBindingPoints(int[] indexes)
    {
        if (_pluginHandler == null)
        {
            _pluginHandler = new ItemEditorAdapter(this);
        }
        return _pluginHandler;
    }

    /// <summary>
    /// After JSON loading, the embedded rack takes the slot's name again and empty entries are
    /// dropped from the stored captured values.
    /// </summary>
    void IJsonLoaded.OnJsonLoaded(IJsonReader r)
    {
        if (EmbeddedRack != null)
        {
            EmbeddedRack.SetName(ReadName());
        }

        if (_exportedRackStateValue != null)
            _exportedRackStateValue.DropEmptyValues();
    }

    [Configurable("solo")]
    private bool _solo;

    public bool GetSoloEnabled()
    {
        return _solo;
    }

    /// <summary>
    /// The change is recorded on the host before the field is set, and the first OnModified
    /// argument comes from external behaviour flag 256, the Solo setting.
    /// </summary>
    public void SetSoloEnabled(bool value)
    {
        GetHost().RecordChange(StringTable2.cca(-1952162453));
        _solo = value;
        GetHost().NotifyContentChanged();
        OnModified(_stateManager.GetExternalBehaviourFlag(256), ModifySource.PluginSolo);
    }

    /// <summary>
    /// The initial value is read from HostController's default at construction.
    /// SetSoloControlEnabled records its change and uses external behaviour flag 128.
    /// </summary>
    [Configurable("soloControl")]
    private bool _soloControl = HostController.GetInstance().DefaultSoloControlOn;

    public bool GetSoloControlEnabled()
    {
        return _soloControl;
    }

    public void SetSoloControlEnabled(bool value)
    {
        GetHost().RecordChange(StringTable2.cca(-1952162532));
        _soloControl = value;
        GetHost().NotifyContentChanged();
        OnModified(_stateManager.GetExternalBehaviourFlag(128), ModifySource.PluginSoloControl);
    }

    /// <summary>
    /// Raises the running rack's rack-created event; without a loaded rack nothing happens.
    /// </summary>
    public void ResetRack()
    {
        if (_embeddedRack != null)
        {
            _embeddedRack.RaiseRackCreated();
        }
    }

    /// <summary>
    /// Built per rack audio input port in ConnectRack: a mixer group with one ItemContainer per
    /// port channel, placed in the rack's input slots.
    /// </summary>
    private sealed class ChannelStrip
    {
        private AudioPort2 _port;
        private MixerChannelGroup _group;
        private List<PanFadeEffect> _sends = new List<PanFadeEffect>();

        public ChannelStrip(MetronomeSettings hostInfo, Rack rack, AudioPort2 port, RackHost2 owner)
        {
            _port = port;
            _group = new MixerChannelGroup();
            _group.SetLabel(string.Format(StringTable2.cca(-1952158225), port.Name));
            foreach (PortSourceStub channel in port.Channels)
            {
                _group.GetChannels().Add(new ItemContainer());
            }
            _group.SetContainer(rack.GetInputSlots());
        }

        /// <summary>
        /// Adds one send per channel at gain 1, targeting the group with slot i, into channel i of
        /// the port's primary bus. A two-channel port gets two sends, slots 0 and 1.
        /// </summary>
        public void CreateSends()
        {
            for (int i = 0; i < _port.Channels.Count; i++)
            {
                var send = new PanFadeEffect();
                send.SetOutputGain(1f);
                send.SetTarget(_group);
                send.SetSlot(i);
                _port.GetPrimaryBus().GetChannels()[i].GetChildren().Add(send);
                _sends.Add(send);
            }
        }

        public void BindStrip()
        {
        }

        /// <summary>
        /// Each send is removed from its current owner before the group is disposed and nulled.
        /// After this GetStrip returns null, and ConnectRack builds new strips.
        /// </summary>
        public void DisposeSends()
        {
            foreach (var send in _sends)
            {
                send.GetOwner().GetChildren().Remove(send);
            }
            _sends.Clear();
            _group.Dispose();
            _group = null;
        }

        public MixerChannelGroup GetStrip()
        {
            return _group;
        }
    }

    /// <summary>
    /// Its wire and hook host are created once and kept for the binding's life. Bind moves them
    /// into a rack's input slots, Connect attaches the wire to the port's root hooks, and Unbind
    /// undoes both.
    /// </summary>
    private sealed class InputPinBinding
    {
        private MidiBindingSource _port;
        private AudioWire _wire;
        private NativeHookHost _hookHost;

        public InputPinBinding()
        {
            _hookHost = new NativeHookHost(true);
            _hookHost.SetLabel(StringTable2.cca(-1952158322));
            _wire = new AudioWire();
            _wire.SetLabel(StringTable2.cca(-1952158322));
            _wire.SetTarget(_hookHost);
        }

        public void Bind(Rack rack, MidiBindingSource port)
        {
            _port = port;
            _wire.SetContainer(rack.GetInputSlots());
            _hookHost.SetContainer(rack.GetInputSlots());
        }

        /// <summary>
        /// Does nothing until Bind has set a port.
        /// </summary>
        public void Connect()
        {
            if (_port != null)
            {
                _port.GetRootPort().GetHooks().Add(_wire);
            }
        }

        /// <summary>
        /// Containers are cleared first, then the wire leaves the port's hooks and the port
        /// reference is dropped, so IsBound turns false.
        /// </summary>
        public void Unbind()
        {
            _wire.SetContainer(null);
            _hookHost.SetContainer(null);
            if (_port != null)
            {
                _port.GetRootPort().GetHooks().Remove(_wire);
                _port = null;
            }
        }

        public bool IsBound()
        {
            return _port != null;
        }

        public NativeHookHost GetValue()
        {
            return _hookHost;
        }

        public AudioWire GetNode()
        {
            return _wire;
        }
    }

    /// <summary>
    /// One snapshot of slot settings per song state. On JSON load, empty entries are dropped from
    /// its captured rack values, as the slot does for its own field.
    /// </summary>
    public sealed class RackHostState : BehaviourSettings, IJsonLoaded
    {
        [Configurable("runMode")]
        public RunMode RunMode;

        [Configurable("selectedState")]
        public string SelectedState;

        [Configurable("resetRackState")]
        public bool ResetRackState;

        [Configurable("outputGain")]
        public float OutputGain;

        [Configurable("exportedState")]
        public ValueSource ExportedState;

        [Configurable("userNotes")]
        public string UserNotes;

        [Configurable("slotColor")]
        public BasicColor SlotColor;

        [Configurable("solo")]
        public bool Solo;

        [Configurable("soloControl")]
        public bool SoloControl;

        public RackHostState()
        {
        }

        void IJsonLoaded.OnJsonLoaded(IJsonReader r)
        {
            if (ExportedState != null)
                ExportedState.DropEmptyValues();
        }
    }

    /// <summary>
    /// Holds a chain built once: a ConnectionNode targeting a ChildCollectionHost attached to a
    /// wire. Bind points the wire at a ChannelLink added to the port's router.
    /// </summary>
    private sealed class OutputPinBinding
    {
        private MidiBindingSource _port;
        private AudioWire _wire;
        private ChildCollectionHost _host;
        private ConnectionNode _node;
        private ChannelLink _link;

        public OutputPinBinding()
        {
            _link = new ChannelLink();
            _wire = new AudioWire();
            _host = new ChildCollectionHost();
            _host.SetAttached(_wire);
            _node = new ConnectionNode();
            _node.SetTarget(_host);
            _node.SetLabel(StringTable2.cca(-1952158291));
        }

        /// <summary>
        /// Labels take the rack's display name at bind time. The link joins the port router's
        /// items, and node, host and wire move into the rack's output slots.
        /// </summary>
        public void Bind(Rack rack, MidiBindingSource port)
        {
            _wire.SetLabel(StringTable2.cca(-1952157105) + rack.GetDisplayName());
            _host.SetLabel(StringTable2.cca(-1952157074) + rack.GetDisplayName());
            _port = port;
            port.GetRouter().GetItems().Add(_link);
            _node.SetContainer(rack.GetOutputSlots());
            _host.SetContainer(rack.GetOutputSlots());
            _wire.SetContainer(rack.GetOutputSlots());
            _wire.SetTarget(_link);
        }

        /// <summary>
        /// The target is cleared and all three containers emptied, and the link is removed only if
        /// it still has an owner. Calling Unbind on an unbound binding is therefore harmless.
        /// </summary>
        public void Unbind()
        {
            _wire.SetTarget(null);
            _node.SetContainer(null);
            _host.SetContainer(null);
            _wire.SetContainer(null);
            if (_link.GetOwner() != null)
            {
                _link.GetOwner().GetItems().Remove(_link);
            }
            _port = null;
        }

        public void Refresh()
        {
        }

        public bool IsBound()
        {
            return _port != null;
        }

        public ConnectionNode GetSink()
        {
            return _node;
        }

        public AudioWire GetNode()
        {
            return _wire;
        }

        public ChildCollectionHost GetPort()
        {
            return _host;
        }
    }
}
