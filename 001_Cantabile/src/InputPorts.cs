/*
 * Publishes a host's enabled audio and MIDI input ports, plus a Rack host's own input ports, as
 * named routing sources for other objects. Name lookups try rack ports first, matching the
 * description exactly and then any alias case-insensitively, and otherwise fall back to the host
 * info's port lists. RebuildBindings builds a ChannelGroup for each enabled audio input and a
 * PortBinding for each enabled MIDI input, registers their meters and applies the stored input
 * gain. ReleaseBindings detaches these objects from the graph, and ClearBindings disposes them and
 * empties both dictionaries. Input gain, transpose, user notes and slot color are saved and
 * restored through the state store under flag bits 1, 2, 4 and 8.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile;
using Cantabile.Racks;

public sealed class InputPorts : RackObjectBase, IStatefulObject, IStateful<InputPorts.InputPortsState>, ILifecycle
{
    /// <summary>
    /// Raised last by SetInputGain; handlers are attached and detached only through
    /// AddGainChangedHandler and RemoveGainChangedHandler.
    /// </summary>
    private event Action InputGainValueChanged;
    /// <summary>
    /// Backing field for Transpose; nothing here applies it to routing, it is only stored,
    /// announced and saved.
    /// </summary>
    private int _transpose;
    private event Action TransposeValueChanged;

    /// <summary>
    /// Marked required for configuration; the constructor also creates an instance so the field is
    /// set before any configuration is applied.
    /// </summary>
    [Configurable("stateManager", IsRequired = true)]
    private ObjectStateStore<InputPortsState> _stateManager;

    /// <summary>
    /// Defaults to unity gain; deployment_SetInputGain pushes this value into the live routing.
    /// </summary>
    [Configurable("inputGain")]
    private float _inputGain = 1.0f;

    /// <summary>
    /// Keyed by MIDI input track; filled by RebuildBindings and read by GetInputDisplay, so a track
    /// has a display node only after a rebuild.
    /// </summary>
    private Dictionary<MidiInputTrack, PortBinding> mp_to_midi_in = new Dictionary<MidiInputTrack, PortBinding>();
    /// <summary>
    /// One ChannelGroup per enabled audio input port; its route groups receive the input gain and
    /// take part in the lifecycle calls.
    /// </summary>
    private Dictionary<MidiRouterNode, ChannelGroup> port_to_deployment = new Dictionary<MidiRouterNode, ChannelGroup>();
    /// <summary>
    /// Aggregated meters returned by GetRoutingSource inside a Rack; reset at the start of each
    /// rebuild and on release.
    /// </summary>
    private MeterGroup _meters = new MeterGroup();

    public InputPorts() : base(StringTable2.cca(-1952162959))
    {
        _stateManager = new ObjectStateStore<InputPortsState>(this, 2, 15);
    }

    protected override void OnSlotColorChanged()
    {
        // Flag 8 is the same bit LoadState and MergeStates use for the slot color.
        ModifyObject(_stateManager.GetExternalBehaviourFlag(8), ModifySource.SlotColor);
    }

    public AudioOutput2 GetRoutingSource()
    {
        // Inside a Rack the meters gathered by RebuildBindings stand in for the host's input
        // meters.
        if (GetHost() is Rack)
            return _meters;
        return GetHostInfo().GetAudioInputMeters();
    }

    #region IRackComponent
    public override string GetCategoryName() { return string.Empty; }
    public override RoutableObjectKind GetRoutableKind() { return RoutableObjectKind.InputPortProvider; }
    #endregion

    private MidiBindingSource get_routing_target(string name)
    {
        var rack = GetHost() as Rack;
        if (rack != null)
        {
            // Exact description match wins over alias match; for example, if one port is described
            // "Keys" and another has alias "keys", the name "Keys" resolves to the first port,
            // while "KEYS" resolves only through the alias to the second.
            var r1 = rack.GetMidiPorts().FirstOrDefault(r => r.IsInput && r.Describe() == name) ?? rack.GetMidiPorts().FirstOrDefault(r => r.IsInput && r.GetAliasNames().Contains(name, StringComparer.InvariantCultureIgnoreCase));
            return r1;
        }
        // Not a Rack host, so there are no rack ports to match.
        return null;
    }

    private AudioPort2 get_audio_routing_target(string name)
    {
        var rack = GetHost() as Rack;
        if (rack != null)
        {
            // Same two-pass match as get_routing_target, over the rack's audio input ports.
            var r1 = rack.GetAudioPorts().FirstOrDefault(r => r.IsInput && r.Describe() == name) ?? rack.GetAudioPorts().FirstOrDefault(r => r.IsInput && r.GetAliasNames().Contains(name, StringComparer.InvariantCultureIgnoreCase));
            return r1;
        }
        return null;
    }

    public override bool HasChannel(string name)
    {
        // Only rack MIDI ports count here; host MIDI input ports are not checked.
        var p = get_routing_target(name);
        return p != null;
    }

    public override IEnumerable<string> GetInputNames(bool excludeLockedTargets)
    {
        // Input ports
        IEnumerable<string> a = Enumerable.Empty<string>();
        // Host ports are listed when the host can deactivate or locked targets are not excluded;
        // with excludeLockedTargets true and CanDeactivate false, only rack ports remain.
        if (GetHost().CanDeactivate() || !excludeLockedTargets)
        {
            if (GetHost().CanActivate() && GetHostInfo() != null)
            {
                a = GetHostInfo().MidiInputPorts.Where(apt => apt.Enabled).Select(apt => apt.Name);
            }
        }

        // Rack outputs
        if (GetHost() is Rack des)
        {
            // Rack input port descriptions follow the host port names in the result.
            return a.Concat(des.GetMidiPorts().Where(r => r.IsInput).Select(w => w.Describe()));
        }

        return a;
    }

    public override ChildCollectionHost GetMidiSource(string name)
    {
        // Rack outputs
        var r = get_routing_target(name);
        // A rack port with this name takes precedence over a host port of the same name.
        if (r != null)
            return r.GetFilterChain();

        if (GetHost().CanActivate() && GetHostInfo() != null)
        {
            MidiInputTrack track = (MidiInputTrack)RackObjectBase.FindByName(GetHostInfo().MidiInputPorts, name);
            if (track != null)
                return track.GetInputBindings();
        }
        return null;
    }

    public override ConnectionNode GetInputDisplay(string name)
    {
        // Rack outputs
        var r = get_routing_target(name);
        if (r != null)
            return r.GetRouter();

        if (GetHost().CanActivate() && GetHostInfo() != null)
        {
            MidiInputTrack track = (MidiInputTrack)RackObjectBase.FindByName(GetHostInfo().MidiInputPorts, name);
            // The display node exists only once RebuildBindings has added the track to
            // mp_to_midi_in; before that, null is returned.
            if (track != null && mp_to_midi_in.TryGetValue(track, out PortBinding binding))
                return binding.GetDisplayNode();
        }
        return null;
    }

    public override IEnumerable<string> GetOutputNames(bool excludeLockedTargets)
    {
        // Input ports
        IEnumerable<string> a = Enumerable.Empty<string>();
        // Same inclusion rule as GetInputNames, applied to audio input ports.
        if (GetHost().CanDeactivate() || !excludeLockedTargets)
        {
            if (GetHostInfo() != null && GetHost().CanActivate())
                a = GetHostInfo().AudioInputPorts.Where(apt => apt.Enabled).Select(apt => apt.Name);
        }

        // Rack outputs
        if (GetHost() is Rack des)
        {
            return a.Concat(des.GetAudioPorts().Where(r => r.IsInput).Select(w => w.Describe()));
        }

        return a;
    }

    public override AudioNode GetAudioSource(string name)
    {
        // Returns null with no GetHostInfo() even for rack audio ports, unlike the MIDI lookups, which
        // still resolve rack ports in that case.
        if (GetHostInfo() == null)
            return null;

        // Rack outputs
        var r = get_audio_routing_target(name);
        // Rack ports win over host ports here as well, and give the primary bus.
        if (r != null)
            return r.GetPrimaryBusAsBai();

        if (GetHostInfo() != null && GetHost().CanActivate())
        {
            MidiRouterNode port = (MidiRouterNode)RackObjectBase.FindByName(GetHostInfo().AudioInputPorts, name);
            if (port != null)
                return port.GetInputBus();
        }
        return null;
    }

    public override string GetChannelName(string name)
    {
        // An alias resolves to the port's description, so the returned name is the rack port's
        // canonical text.
        var r = get_routing_target(name);
        if (r != null)
            return r.Describe();

        if (GetHostInfo() != null && GetHost().CanActivate())
        {
            MidiInputTrack track = (MidiInputTrack)RackObjectBase.FindByName(GetHostInfo().MidiInputPorts, name);
            if (track != null)
                return track.Name;
        }
        return null;
    }

    public override string GetOutputName(string name)
    {
        // Like GetChannelName but for audio ports: an alias resolves to the rack port's
        // description.
        var r = get_audio_routing_target(name);
        if (r != null)
            return r.Describe();

        if (GetHostInfo() != null && GetHost().CanActivate())
        {
            MidiRouterNode port = (MidiRouterNode)RackObjectBase.FindByName(GetHostInfo().AudioInputPorts, name);
            if (port != null)
                return port.Name;
        }
        return null;
    }

    public float GetInputGain()
    {
        return _inputGain;
    }

    public void SetInputGain(float value)
    {
        // The stored gain is updated first so deployment_SetInputGain reads the new value. The
        // live routing is updated only when IsActive() is true; otherwise the value takes effect at the
        // next RebuildBindings.
        _inputGain = value;
        if (IsActive())
            deployment_SetInputGain();
        OnModified();
        // Flag 1 is the gain bit used by LoadState and MergeStates.
        ModifyObject(_stateManager.GetExternalBehaviourFlag(1), ModifySource.InputPortsGain);
        InputGainValueChanged?.Invoke();
    }

    public void AddGainChangedHandler(Action handler)
    {
        InputGainValueChanged += handler;
    }

    public void RemoveGainChangedHandler(Action handler)
    {
        InputGainValueChanged -= handler;
    }

    void deployment_SetInputGain()
    {
        // Inside a Rack the gain goes to every channel group and every rack audio input bus.
        // Otherwise it is handed to GetHostInfo() as a single value.
        if (GetHost() is Rack des)
        {
            // Every channel group built for a host audio input gets the same gain on its route
            // group.
            EnumerableExtensions2.ForEach(port_to_deployment.Values, ds => ds.GetRouteGroup().SetGain(_inputGain));
            // Rack audio input ports get the gain on their primary bus through
            // deployment_SetPortGain.
            EnumerableExtensions2.ForEach(des.GetAudioPorts().Where(rr => rr.IsInput), deployment_SetPortGain);
            return;
        }

        if (GetHostInfo() != null)
            GetHostInfo().SetInputGainScale(_inputGain);
    }

    [Configurable("transpose")]
    public int Transpose
    {
        get { return _transpose; }
        set
        {
            // No range check; the event is raised before OnModified, whereas SetInputGain notifies
            // its handlers last.
            _transpose = value;
            TransposeValueChanged?.Invoke();
            OnModified();
            // Flag 2 is the transpose bit used by LoadState and MergeStates.
            ModifyObject(_stateManager.GetExternalBehaviourFlag(2), ModifySource.InputPortsTranspose);
        }
    }

    public void AddTransposeChangedHandler(Action handler)
    {
        TransposeValueChanged += handler;
    }

    public void RemoveTransposeChangedHandler(Action handler)
    {
        TransposeValueChanged -= handler;
    }

    #region Deployment

    public override void RebuildBindings()
    {
        // Clearing the meters first keeps a repeated rebuild from holding on to meters from an
        // earlier build.
        _meters.Reset();
        if (GetHost().CanActivate())
        {
            foreach (MidiRouterNode port in GetHostInfo().AudioInputPorts.Where(port => port.Enabled))
            {
                ChannelGroup ds = new ChannelGroup(GetHostInfo(), port);
                // Indexer assignment, so rebuilding with a port that is already present replaces
                // its entry instead of throwing on a duplicate key.
                port_to_deployment[port] = ds;
                // Each group's meter feeds the aggregate returned by GetRoutingSource.
                _meters.AddAllChildren(ds.GetMixer());
            }
        }

        if (GetHost() is Rack des)
        {
            EnumerableExtensions2.ForEach(des.GetAudioPorts().Where(apt => apt.IsInput), apt => _meters.AddAllChildren(apt.GetPrimaryRoute()));
        }

        // Gain is applied after the groups exist, so newly built groups start with the current
        // value.
        deployment_SetInputGain();

        if (GetHost().CanActivate())
        {
            foreach (MidiInputTrack port in GetHostInfo().MidiInputPorts.Where(port => port.Enabled))
            {
                // The binding hangs a link on the track's router and creates a labelled node in
                // the host's main graph.
                PortBinding ds = new PortBinding(GetHostInfo(), port.GetRouter(), port.Name);
                mp_to_midi_in[port] = ds;
            }
        }

        // The base call comes after all bindings are built.
        base.RebuildBindings();
    }

    public override void ReleaseBindings()
    {
        base.OnDeactivated();
        // Groups are only detached here; the objects stay in the dictionary so ClearBindings can
        // dispose them.
        EnumerableExtensions2.ForEach(port_to_deployment.Values, ds => ds.DetachFromRoute());
        _meters.Reset();
        EnumerableExtensions2.ForEach(mp_to_midi_in.Values, ds => ds.Detach());
    }

    public override void ClearBindings()
    {
        base.ClearBindings();
        // Groups are disposed before the dictionary is cleared, so each one is released exactly
        // once.
        EnumerableExtensions2.ForEach(port_to_deployment.Values, ds => ds.DisposeGroupResources());
        port_to_deployment.Clear();
        EnumerableExtensions2.ForEach(mp_to_midi_in.Values, ds => ds.ReleaseResources());
        mp_to_midi_in.Clear();
    }

    #endregion

    #region IHaveStateManagableState
    /// <summary>
    /// Setter-only: configuration loading pushes saved states into the store, and nothing reads
    /// them back through this property.
    /// </summary>
    [Configurable("states", IsHidden = true)]
    private Dictionary<long, InputPortsState> UpdatedSavedStates { set { _stateManager.SetStates(value); } }

    [Configurable("stateBehaviour", IsHidden = true)]
    private int UpdatedStateBehaviour { set { _stateManager.SetBehaviour(value); } }

    string IStateful<InputPortsState>.ObjectKindName { get { return StringTable2.cca(-1952162975); } }

    /// <summary>
    /// All four fields are captured whatever the flags say; flags only matter when loading or
    /// merging.
    /// </summary>
    InputPortsState IStateful<InputPortsState>.SaveState(FlagSet flags)
    {
        InputPortsState o = new InputPortsState
        {
            InputGain = GetInputGain(),
            Transpose2 = Transpose,
            UserNotes = GetUserNotes(),
            SlotColor = Color
        };
        return o;
    }

    InputPortsState IStateful<InputPortsState>.CreateMissingState()
    {
        return new InputPortsState() { SavedBehaviour = 0 };
    }

    /// <summary>
    /// Values go through the public setters, so events fire and modification is flagged just as for
    /// a user change.
    /// </summary>
    void IStateful<InputPortsState>.LoadState(InputPortsState state, FlagSet flags)
    {
        if (flags.Contains(1))
            SetInputGain(state.InputGain);
        if (flags.Contains(2))
            Transpose = state.Transpose2;
        if (flags.Contains(4))
            SetUserNotes(state.UserNotes);
        if (flags.Contains(8))
            Color = state.SlotColor;
    }

    /// <summary>
    /// Only fields whose bit is set are copied; for example, flags 1|4 copy gain and notes and
    /// leave transpose and color in dest untouched.
    /// </summary>
    void IStateful<InputPortsState>.MergeStates(InputPortsState dest, InputPortsState source, FlagSet flags)
    {
        if (flags.Contains(1))
            dest.InputGain = source.InputGain;
        if (flags.Contains(2))
            dest.Transpose2 = source.Transpose2;
        if (flags.Contains(4))
            dest.UserNotes = source.UserNotes;
        if (flags.Contains(8))
            dest.SlotColor = source.SlotColor;
    }

    void IStateful<InputPortsState>.SetModified(bool modified)
    {
        GetHost().MarkModified(modified, ModifySource.InputPortsStateManager);
    }
    #endregion

    #region IHaveDefaultObjectName
    public string GetStateTitle()
    {
        return string.Format(StringTable2.cca(-1952163064), UniqueId);
    }
    #endregion

    #region IHaveStateManager
    IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
    {
        // Indices 1, 2, 4 and 8 are the same bits tested in LoadState and MergeStates.
        return new[]{
            new IndexedText(1, Localizer.Localize(StringTable2.cca(-1952059687))),
            new IndexedText(2, Localizer.Localize(StringTable2.cca(-1952065429))),
            new IndexedText(4, Localizer.Localize(StringTable2.cca(-1952088004))),
            new IndexedText(8, Localizer.Localize(StringTable2.cca(-1952088030))),
        };
    }

    IStateManager IStatefulObject.GetStateManager()
    {
        return _stateManager;
    }

    string IStatefulObject.GetObjectKindName()
    {
        return Localizer.Localize(StringTable2.cca(-1952115309));
    }

    RackDocument IStatefulObject.GetDocument()
    {
        // Null when the host is not a RackDocument.
        return GetHost() as RackDocument;
    }
    #endregion

    /// <summary>
    /// Lazy iterator: the dictionaries and rack ports are read when it is enumerated, so each
    /// lifecycle call sees the current bindings.
    /// </summary>
    private IEnumerable<ILifecycle> GetLifecycleChildren()
    {
        // Route groups first, then MIDI links, then the rack's audio buses and MIDI bindings.
        foreach (ChannelGroup ds in port_to_deployment.Values)
            yield return ds.GetRouteGroup();

        foreach (PortBinding ds in mp_to_midi_in.Values)
            yield return ds.GetConnection();

        var rack = GetHost() as Rack;
        if (rack != null)
        {
            foreach (AudioPort2 port in rack.GetAudioPorts().Where(apt => apt.IsInput))
                yield return port.GetPrimaryBus();

            foreach (MidiBindingSource port in rack.GetMidiPorts().Where(apt => apt.IsInput))
                yield return port.GetBinding();
        }
    }

    void ILifecycle.WhenComplete(Action callback)
    {
        // Callback handling across the children is delegated entirely to WhenAllComplete.
        EnumerableExtensions3.WhenAllComplete(GetLifecycleChildren(), callback);
    }

    void ILifecycle.Release()
    {
        EnumerableExtensions3.ReleaseAll(GetLifecycleChildren());
    }

    void ILifecycle.Start()
    {
        EnumerableExtensions3.StartAll(GetLifecycleChildren());
    }

    public ActivityState GetHostContext()
    {
        return GetHost().GetStoragePath();
    }

    public override string FormatLabel(string name)
    {
        return string.Format(Localizer.Localize(StringTable2.cca(-1952163017)), name);
    }

    private void deployment_SetPortGain(AudioPort2 port)
    {
        port.GetPrimaryBus().SetGain(_inputGain);
    }

    /// <summary>
    /// Owns one link added to a router and one display node targeting that link; Detach undoes the
    /// graph wiring and ReleaseResources disposes the node.
    /// </summary>
    private sealed class PortBinding
    {
        private ChannelLink _link;
        private ConnectionNode _node;

        public PortBinding(MetronomeSettings settings, ConnectionNode source, string objectName)
        {
            _link = new ChannelLink();
            source.GetItems().Add(_link);

            _node = new ConnectionNode();
            _node.SetTarget(_link);
            _node.SetLabel(StringTable2.cca(-1952162981));
            _node.SetContainer(settings.GetMainGraph());
            // The later label call sets the node's final label, which is the port name plus a
            // suffix.
            _node.SetLabel(objectName + StringTable2.cca(-1952163164));
        }

        public void Detach()
        {
            _node.SetTarget(null);
            _node.SetContainer(null);
            // The link is removed from whichever owner holds it, which after construction is the
            // source router.
            _link.GetOwner().GetItems().Remove(_link);
        }

        public void ReleaseResources()
        {
            _node.Dispose();
            // Nulled after disposal, so GetDisplayNode returns null from then on.
            _node = null;
        }

        public ConnectionNode GetDisplayNode()
        {
            return _node;
        }

        public ChannelLink GetConnection()
        {
            return _link;
        }
    }

    /// <summary>
    /// Serialized per-state snapshot; the Configurable keys name the saved fields.
    /// </summary>
    private sealed class InputPortsState : BehaviourSettings
    {
        [Configurable("inputGain")]
        public float InputGain;

        [Configurable("transpose")]
        public int Transpose2;

        [Configurable("userNotes")]
        public string UserNotes;

        [Configurable("slotColor")]
        public BasicColor SlotColor;
    }

    /// <summary>
    /// Builds a mixer channel group with one labelled item and one fader per channel of an audio
    /// input port, plus a meter fed by the group.
    /// </summary>
    private sealed class ChannelGroup
    {
        private MixerChannelGroup _group;
        private MeterNode _meter;
        private List<PanFadeEffect> Faders = new List<PanFadeEffect>();

        public ChannelGroup(MetronomeSettings settings, MidiRouterNode port)
        {
            _group = new MixerChannelGroup();

            // For a port with two channels this makes items 0 and 1, each holding a fader on the
            // port's input bus with slot 0 or 1.
            for (int i = 0; i < port.GetChannels().Count; i++)
            {
                AssignmentMap ch = port.GetChannels()[i];
                var item = new ItemContainer();
                item.SetLabel(ch.Name);
                _group.GetChannels().Add(item);

                var fader = new PanFadeEffect();
                fader.SetTarget(port.GetInputBus());
                fader.SetSlot(i);
                // Faders stay at unity; input gain is applied to the route group as a whole by
                // deployment_SetInputGain.
                fader.SetOutputGain(1.0f);
                Faders.Add(fader);

                _group.GetChannels()[i].GetChildren().Add(fader);
            }

            _meter = new MeterNode();
            _meter.SetSourceNode(_group);

            // Both the group and its meter are placed in the host's main graph and labelled with
            // the port name plus a suffix.
            _group.SetContainer(settings.GetMainGraph());
            _group.SetLabel(port.Name + StringTable2.cca(-1952163164));
            _meter.SetContainer(settings.GetMainGraph());
            _meter.SetLabel(port.Name + StringTable2.cca(-1952163164));
        }

        public void DetachFromRoute()
        {
            // Detaches from the graph without disposing, so the group can still be disposed later.
            _group.SetContainer(null);
            _meter.SetContainer(null);
        }

        public void DisposeGroupResources()
        {
            // Faders are taken out of their owning items before the group itself is disposed.
            Faders.ForEach(o => o.GetOwner().GetChildren().Remove(o));

            _group.Dispose();
            _meter.Dispose();

            _group = null;
            // Nulled after disposal, so GetRouteGroup and GetMixer return null afterwards.
            _meter = null;
        }

        public MixerChannelGroup GetRouteGroup()
        {
            return _group;
        }

        public MeterNode GetMixer()
        {
            return _meter;
        }
    }
}
