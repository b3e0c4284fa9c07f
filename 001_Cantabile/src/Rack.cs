/*
 * Models a rack document with input and output plugin chains, a default set of audio and MIDI
 * ports, a volume and a song-controlled flag. A rack can have a host slot (_HostRack) and a parent
 * slot (_ParentRack). These decide its title prefix, whether it may activate, whether it counts as
 * song controlled and where notices of change go. Lifecycle overrides bind the ports and attach
 * the chains when routes resolve, schedule the chains' detach once state loads, and unbind the
 * ports when the channel changes. SaveIfModified writes the file according to the modified
 * behaviour and runs on deactivation.
 */
using Cantabile.Racks;
using System;
using System.Collections.Generic;

public sealed class Rack : RackDocument
{
    public Rack()
    {
        // The name providers must exist before the chains, which receive them.
        _InputsName = new RackNameProvider(this, Localizer.Localize(Messages.AudioInput));
        _OutputsName = new RackNameProvider(this, Localizer.Localize(Messages.AudioOutput));
        _InputSlots = new PluginChain(_InputsName);
        _OutputSlots = new PluginChain(_OutputsName);
        // _PortsAudio and _PortsMidi already hold empty lists here, since field initializers run
        // before the constructor body.
        BuildDefaultAudioPorts();
        GetMidiAssignments().SetPriority(0x7FFFFFFE);
    }

    public override string GetTitle()
    {
        if (GetHostRack() == null)
            return base.GetTitle();

        if (GetHostRack().GetHost() == null)
            return base.GetTitle();

        // Only a host whose own host is a Rack adds a prefix, and the parent's GetTitle recurses
        // the same way: parent "A" and this rack "B" give "A.B", and one level deeper gives
        // "A.B.C".
        var parentRack = GetHostRack().GetHost() as Rack;
        if (parentRack == null)
            return base.GetTitle();

        return parentRack.GetTitle() + "." + base.GetTitle();
    }

    public PluginChain GetInputSlots()
    {
        return _InputSlots;
    }
    public PluginChain GetOutputSlots()
    {
        return _OutputSlots;
    }

    // A rack is its own document
    public Rack GetDocument()
    {
        return this;
    }

    /// <summary>
    /// An embedded rack just read from JSON takes the controller values its host slot carries
    /// (captured from the rack it was copied from), to be applied on its next state change.
    /// </summary>
    public void FetchVariablesFromExternalRack()
    {
        if (_ParentRack != null && _ParentRack.GetExportedState() != null)
            RestoreStates(_ParentRack.GetExportedState());
    }

    public bool HasParentRack()
    {
        return _ParentRack != null;
    }
    public bool HasNoParentRack()
    {
        return _ParentRack == null;
    }
    public RackHost2 GetParentRack()
    {
        return _ParentRack;
    }
    public void SetParentRack(RackHost2 value)
    {
        _ParentRack = value;
    }

    public override bool CanActivate()
    {
        // A rack whose parent slot's host reports IsAdaRack cannot activate;
        // IncludesEmbeddedObjects applies the same test.
        if (_ParentRack != null && _ParentRack.GetHost().IsAdaRack())
            return false;

        return true;
    }

    public override bool CanDeactivate()
    {
        // The global rack may always deactivate; any other rack follows the
        // ShowEnvironmentPortsInRacks setting.
        if (HostController.GetInstance().GetGlobalRack() == this)
            return true;

        return HostController.GetInstance().ShowEnvironmentPortsInRacks;
    }

    public override bool IncludesEmbeddedObjects()
    {
        if (_ParentRack != null && _ParentRack.GetHost().IsAdaRack())
            return false;

        return true;
    }

    public List<AudioPort2> GetAudioPorts()
    {
        return _PortsAudio;
    }
    public void SetAudioPorts(List<AudioPort2> value)
    {
        // Only the assignment runs inside the batch and MarkModified follows it, whereas
        // SetMidiPorts marks inside the batch and also raises Loaded.
        RunInBatch(delegate()
        {
            _PortsAudio = value;
        });
        MarkModified(false, ModifySource.RackAudioPorts);
    }

    public List<MidiBindingSource> GetMidiPorts()
    {
        return _PortsMidi;
    }
    public void SetMidiPorts(List<MidiBindingSource> value)
    {
        RunInBatch(delegate()
        {
            _PortsMidi = value;
            Loaded?.Invoke();
            MarkModified(false, ModifySource.RackMidiPorts);
        });
    }

    private event Action Loaded;
    public void AddLoadedHandler(Action callback)
    {
        Loaded += callback;
    }
    public void RemoveLoadedHandler(Action callback)
    {
        Loaded -= callback;
    }

    private void BuildDefaultAudioPorts()
    {
        // This adds rather than replaces, so a second call would duplicate the Main input, the Cue
        // output and both MIDI ports; the constructor calls it once, on the empty lists.
        GetAudioPorts().Add(new AudioPort2() { Name = Localizer.Localize("Main"), IsInput = true, Channels = new List<PortSourceStub> {
            new PortSourceStub { Name = Localizer.Localize("L") },
            new PortSourceStub { Name = Localizer.Localize("R") }} });

        GetAudioPorts().Add(new AudioPort2() { Name = Localizer.Localize("Cue"), IsInput = false, Channels = new List<PortSourceStub> {
            new PortSourceStub { Name = Localizer.Localize("L") },
            new PortSourceStub { Name = Localizer.Localize("R") }} });

        GetMidiPorts().Add(new MidiBindingSource() { Name = Localizer.Localize("Control Transmit"), IsInput = true });
        GetMidiPorts().Add(new MidiBindingSource() { Name = Localizer.Localize("Control Receive"), IsInput = false });
    }

    internal override void OnRoutesResolving()
    {
        base.OnRoutesResolving();
        // Labels are rebuilt from the display name on every resolve, e.g. "Drums Input" and "Drums
        // Output".
        _InputSlots.SetLabel(string.Format("{0} Input", GetDisplayName()));
        _OutputSlots.SetLabel(string.Format("{0} Output", GetDisplayName()));
        // Every port is bound to this rack before both chains attach to the activation context's
        // audio core; OnChannelChanged undoes the port bindings.
        _PortsAudio.ForEach(port => port.Bind(this));
        _PortsMidi.ForEach(port => port.AttachTo(this));
        _InputSlots.Attach(GetActivationContext().GetAudioCore());
        _OutputSlots.Attach(GetActivationContext().GetAudioCore());
    }

    internal override void OnStateLoaded()
    {
        base.OnStateLoaded();
        // The detach is only scheduled, and only after the base has loaded the state.
        _InputSlots.ScheduleDetach();
        _OutputSlots.ScheduleDetach();
    }

    /// <summary>
    /// Calls OnChannelChanged on the base, then unbinds every audio port and detaches every MIDI port.
    /// </summary>
    internal override void OnChannelChanged()
    {
        base.OnChannelChanged();
        _PortsAudio.ForEach(port => port.Unbind());
        _PortsMidi.ForEach(port => port.Detach());
    }

    protected override void OnDeactivating()
    {
        // SaveIfModified still applies its own file-path and modified-behaviour checks.
        if (!isDirty)
            SaveIfModified();

        base.OnDeactivating();
    }

    private event Action HostRackChanged;
    public void AddChangedHandler(Action callback)
    {
        HostRackChanged += callback;
    }
    public void RemoveChangedHandler(Action callback)
    {
        HostRackChanged -= callback;
    }

    public RackHost2 GetHostRack()
    {
        return _HostRack;
    }

    public void SetHostRack(RackHost2 value)
    {
        if (_HostRack == value) // Check for setting same value
            return;

        // HostRackChanged fires after the new value is stored, so handlers read the new host.
        _HostRack = value;
        HostRackChanged?.Invoke();
    }

    // Modified
    public override void MarkModified(bool modified, ModifySource reason)
    {
        // While suspended, changes are dropped entirely: no flag is set and no parent is told.
        if (IsSuspended())
            return;

        // An embedded host takes every change, even calls passing false, and this rack's own flag
        // is never set.
        if (GetHostRack() != null && GetHostRack().IsEmbedded())
        {
            // Let parent know
            GetHostRack().OnModified(false, ModifySource.RackParentNotify);
            return;
        }

        base.MarkModified(modified, reason);

        // Otherwise the parent hears only of real modifications; the calls in this class that pass
        // false reach the base alone.
        if (modified && GetHostRack() != null)
        {
            // Let parent know
            GetHostRack().OnModified(false, ModifySource.RackParentNotify);
        }
    }

    public bool HasInputConnections()
    {
        bool bBound = false;
        // Scans every MIDI port with no early exit; with no routed input port, or no ports at all,
        // the result is false.
        for (int i = 0; i < GetMidiPorts().Count; i++)
        {
            MidiBindingSource port = GetMidiPorts()[i];
            if (port.IsInput)
                bBound |= port.IsRouted();
        }
        return bBound;
    }

    public bool HasOutputConnections()
    {
        bool bBound = false;
        for (int i = 0; i < GetMidiPorts().Count; i++)
        {
            MidiBindingSource port = GetMidiPorts()[i];
            if (!port.IsInput)
                bBound |= port.IsRouted();
        }
        return bBound;
    }

    public override ActivityState GetStoragePath()
    {
        ActivityState state = base.GetStoragePath();
        // A routed input MIDI port forces Active whatever the base returned; GetTemplatePath does
        // the same for output ports.
        if (HasInputConnections())
            state = ActivityState.Active;
        return state;
    }

    public override ActivityState GetTemplatePath()
    {
        ActivityState state = base.GetTemplatePath();
        if (HasOutputConnections())
            state = ActivityState.Active;
        return state;
    }

    public bool HasModifiedChildren()
    {
        bool pending = false;

        // The foreach casts each nested object to RackHost2, so an element of another type throws
        // InvalidCastException.
        foreach (RackHost2 child in NestedObjects)
        {
            pending |= child.HasPendingInputs();
        }

        return pending;
    }

    public float GetVolume()
    {
        return _Volume;
    }

    public void SetVolume(float value)
    {
        _Volume = value;

        // The value is always stored but only applied when song controlled. For example,
        // SetVolume(0.5f) with SongControlled false keeps the first output's trim at 1 until
        // SongControlled turns true and reapplies 0.5.
        if (GetFirstOutput() != null)
            GetFirstOutput().SetTrimGain(SongControlled ? value : 1f);
    }

    public override IEnumerable<IBindingSource> EnumerateInputs()
    {
        if (AppInfo.HasEdition(FeatureFlag.RackConfiguration))
        {
            // Both providers are created on first use and reused after that; the config tab is
            // yielded only when the edition has RackConfiguration.
            if (_ConfigTab == null)
                _ConfigTab = new ConfigTab(this);
            yield return _ConfigTab;
        }

        if (_BindingPoints == null)
            _BindingPoints = new BindingPointProvider(this);
        yield return _BindingPoints;
    }

    [Configurable("saveWithParentSong", IsHidden = true)]
    public bool SaveWithParentSong
    {
        // Reads give false whatever was set; the stored value is only acted on in OnLoadCompleted.
        get { return false; }
        set { _SaveWithParentSong = value; }
    }

    protected override void OnLoadCompleted()
    {
        // Always makes SaveIfModified write whenever the rack has a file path, modified or not.
        if (_SaveWithParentSong)
            SetModifiedBehaviour(ModifiedBehaviour.Always);

        // Loaded is raised here only when isDirty is set, and before the base completes loading.
        if (isDirty)
            Loaded?.Invoke();

        base.OnLoadCompleted();
    }

    [Configurable("songControlled")]
    public bool SongControlled
    {
        get
        {
            // Racks with a parent are always song controlled
            if (HasParentRack())
                return true;

            return _SongControlled;
        }
        set
        {
            // Setting an equal value does nothing: no modification is marked and the volume is not
            // reapplied.
            if (_SongControlled == value)
                return;

            // Racks with a parent can't be changed
            if (HasParentRack())
                return;

            _SongControlled = value;

            // This passes false, so per MarkModified only the base or an embedded host hears of
            // it; the SetVolume call below then switches the trim between _Volume and 1.
            MarkModified(false, ModifySource.RackSongControlled);

            // Re-apply the volume level
            SetVolume(_Volume);
        }
    }

    protected override bool ShouldPersistState()
    {
        // Reads the field, not SongControlled, so a rack with a parent still persists state if its
        // stored flag is false.
        return !_SongControlled;
    }

    public void SaveIfModified()
    {
        // A rack with no file path is skipped whatever its behaviour.
        if (GetFilePath() == null)
            return;

        switch (GetModifiedBehaviour())
        {
            case ModifiedBehaviour.Never:
                return;

            case ModifiedBehaviour.SignificantChanges:
            case ModifiedBehaviour.AnyChange:
            case ModifiedBehaviour.AnyChangeExceptViaBindings:
                // These three modes write only when the modified flag is set; Always and any
                // unlisted value write unconditionally.
                if (!IsModifiedFlag())
                    return;
                break;

            case ModifiedBehaviour.Always:
            default:
                break;
        }

        SaveAs(GetFilePath(), true);
    }

    public void RaiseRackCreated()
    {
        if (RackCreated != null)
        {
            RackCreated(this);
        }
    }

    /// <summary>
    /// Static and shared by every rack; as a public field it can be replaced outright, and
    /// RaiseRackCreated does nothing while it is null.
    /// </summary>
    public static Action<Rack> RackCreated;

    private RackNameProvider _InputsName;
    private RackNameProvider _OutputsName;
    private PluginChain _InputSlots;
    private PluginChain _OutputSlots;
    private RackHost2 _ParentRack;
    private RackHost2 _HostRack;
    private ConfigTab _ConfigTab;
    private BindingPointProvider _BindingPoints;
    private bool _SaveWithParentSong;

    [Configurable("audioPorts")]
    private List<AudioPort2> _PortsAudio = new List<AudioPort2>();

    [Configurable("midiPorts")]
    private List<MidiBindingSource> _PortsMidi = new List<MidiBindingSource>();

    private float _Volume = 1f;

    /// <summary>
    /// Starts true, so a new rack applies its volume to the output trim.
    /// </summary>
    private bool _SongControlled = true;

    private sealed class RackNameProvider : SamplingProfiler.INamedTarget
    {
        public RackNameProvider(Rack rack, string name)
        {
            _Rack = rack;
            _Name = name;
        }

        string SamplingProfiler.INamedTarget.GetName()
        {
            // Reads the rack's name at each call, so a renamed rack reports its new name joined by
            // a dot to the label given at construction.
            return string.Format("{0}.{1}", _Rack.GetNameOrFileName(), _Name);
        }

        int SamplingProfiler.INamedTarget.GetDepth()
        {
            return 0;
        }

        private Rack _Rack;
        private string _Name;
    }
}
