/*
 * Exposes a rack's output side as a routing block: it lists the MIDI output and audio bus names
 * that other objects can route to, and resolves such a name to the graph node behind it. Names
 * come from two places, the rack named by GetPortNamesRack and the ports of the container when it
 * is a Rack, and names carrying the "__CANTABILE_INTERNAL__" prefix stand for loop-back input
 * ports rather than outputs. On activation it builds per-bus gain buffers and per-channel
 * loop-back connections, keeps them in two dictionaries until release, and applies one combined
 * gain to them. Output gain, user notes and slot colour are saved and restored per state through
 * the state manager, selected by the flags 1, 2 and 4.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Cantabile;
using Cantabile.Racks;

public sealed class OutputPortsBlock : RackObjectBase, IStatefulObject, IStateful<OutputPortsBlock.OutputPortsState>, ILifecycle
{
    public OutputPortsBlock()
       : base("{b3c15625-b829-4bdd-bcf6-92808aafb427}")
    {
        // The state store is created here rather than at its field, so it exists before
        // OnConstruct and before the hidden legacy setters further down forward values into it.
        stateManager = new ObjectStateStore<OutputPortsState>(this, 0, 7);
    }

    protected override void OnConstruct()
    {
        // Reports a change under behaviour flag 4, the flag that LoadState and MergeStates use for
        // the slot colour.
        ModifyObject(stateManager.GetExternalBehaviourFlag(4), ModifySource.SlotColor);
    }

    public override RoutableObjectKind GetRoutableKind()
    {
        return RoutableObjectKind.OutputPortProvider;
    }

    public AudioOutput2 GetGainRouter()
    {
        return meterGroup;
    }

    /// <summary>
    /// Resolves a plain output name to one of the container rack's MIDI output ports, first by
    /// exact match on Describe() and then against the port's alias names ignoring case; prefixed
    /// loop-back names and a container that is not a Rack give null.
    /// </summary>
    private MidiBindingSource FindOutputPort(string matchToken)
    {
        if (matchToken != null && matchToken.StartsWith("__CANTABILE_INTERNAL__"))
            return null;

        var rack = GetContainer() as Rack;
        if (rack != null)
        {
            // Try exact match
            var match = rack.GetMidiPorts().FirstOrDefault(x => !x.IsInput && x.Describe() == matchToken);

            // Then case insensitive
            if (match == null)
            {
                match = rack.GetMidiPorts().FirstOrDefault(x => !x.IsInput && x.GetAliasNames().Contains(matchToken, StringComparer.InvariantCultureIgnoreCase));
            }

            return match;
        }

        return null;
    }

    /// <summary>
    /// Counterpart of FindOutputPort for loop-back names: the token must carry the prefix, and only
    /// input ports are searched.
    /// </summary>
    private MidiBindingSource FindLoopBackInputPort(string matchToken)
    {
        if (matchToken == null || !matchToken.StartsWith("__CANTABILE_INTERNAL__"))
            return null;

        var rack = GetContainer() as Rack;
        if (rack != null)
        {
            // Substring(22) drops the 22-character prefix, so "__CANTABILE_INTERNAL__Keys" is
            // compared as "Keys" with each input port's Describe().
            return rack.GetMidiPorts().FirstOrDefault(x => x.IsInput && x.Describe() == matchToken.Substring(22));
        }

        return null;
    }

    /// <summary>
    /// Audio version of FindOutputPort, searching the rack's audio output ports with the same
    /// exact-then-alias order.
    /// </summary>
    private AudioPort2 FindOutputConnector(string matchToken)
    {
        if (matchToken.StartsWith("__CANTABILE_INTERNAL__"))
            return null;

        var rack = GetContainer() as Rack;
        if (rack != null)
        {
            // Try exact match
            var match = rack.GetAudioPorts().FirstOrDefault(x => !x.IsInput && x.Describe() == matchToken);

            // Then case insensitive
            if (match == null)
            {
                match = rack.GetAudioPorts().FirstOrDefault(x => !x.IsInput && x.GetAliasNames().Contains(matchToken, StringComparer.InvariantCultureIgnoreCase));
            }

            return match;
        }

        return null;
    }

    /// <summary>
    /// Audio version of FindLoopBackInputPort, matching the unprefixed name against the rack's
    /// audio input ports.
    /// </summary>
    private AudioPort2 FindLoopBackConnector(string matchToken)
    {
        if (!matchToken.StartsWith("__CANTABILE_INTERNAL__"))
            return null;

        var rack = GetContainer() as Rack;
        if (rack != null)
        {
            return rack.GetAudioPorts().FirstOrDefault(x => x.IsInput && x.Describe() == matchToken.Substring(22));
        }

        return null;
    }

    /// <summary>
    /// The result is a deferred LINQ chain, so it is evaluated when enumerated, and it keeps
    /// duplicates if a name occurs both in the names rack and among the container's ports.
    /// </summary>
    public override IEnumerable<string> GetAvailableOutputNames(bool includeSubPatch)
    {
        IEnumerable<string> list = Enumerable.Empty<string>();

        // Names from the names rack are offered when includeSubPatch is false, or when the
        // container can deactivate, and then only if the names rack exists and the container can
        // activate.
        if (GetContainer().CanDeactivate() || !includeSubPatch)
        {
            if (GetPortNamesRack() != null && GetContainer().CanActivate())
            {
                list = GetPortNamesRack().MidiOutputPorts
                    .Where(x => x.Enabled)
                    .Select(w => w.Name);

                // Loop-back entries are enabled MIDI inputs of the names rack, given the prefix so
                // the other methods can tell them from outputs.
                if (HostController.GetInstance().ShowLoopBackPorts)
                {
                    // Also show loop back ports
                    list = list.Concat(GetPortNamesRack().MidiInputPorts.Where(x => x.Enabled).Select(x => "__CANTABILE_INTERNAL__" + x.Name));
                }
            }
        }

        var rack = GetContainer() as Rack;
        if (rack == null)
            return list;

        // Ports of the container rack are appended after the names-rack entries, using Describe()
        // as the routable name.
        list = list.Concat(rack.GetMidiPorts().Where(x => !x.IsInput).Select(y => y.Describe()));

        if (HostController.GetInstance().ShowLoopBackPorts)
        {
            list = list.Concat(rack.GetMidiPorts().Where(x => x.IsInput).Select(y => "__CANTABILE_INTERNAL__" + y.Describe()));
        }

        return list;
    }

    /// <summary>
    /// Checks the names rack's MIDI outputs before the container rack's ports, so a name found in
    /// both resolves to the names-rack channel's mapper.
    /// </summary>
    public override ChildCollectionHost GetPortSource(string portName)
    {
        var channel = FindByName(GetPortNamesRack()?.MidiOutputPorts, portName);
        if (channel != null)
        {
            return ((MidiInputChannel)channel).GetMapper();
        }

        var port = FindOutputPort(portName);
        if (port != null)
        {
            return port.GetFilterChain();
        }

        return null;
    }

    /// <summary>
    /// Lookup order is container output port, container loop-back input, then names-rack entries;
    /// prefixed names-rack entries give the input track's main set, plain ones the loop-back port
    /// of the channel's PortConnection.
    /// </summary>
    public override NativeHookHost GetPortTarget(string portName)
    {
        var port = FindOutputPort(portName);
        if (port != null)
        {
            return port.GetRootPort();
        }

        var loopBack = FindLoopBackInputPort(portName);
        if (loopBack != null)
        {
            return loopBack.GetChildPort();
        }

        if (GetPortNamesRack() != null && GetContainer().CanActivate())
        {
            if (portName.StartsWith("__CANTABILE_INTERNAL__"))
            {
                var track = (MidiInputTrack)FindByName(GetPortNamesRack().MidiInputPorts, portName.Substring(22));
                if (track != null)
                    return track.GetMainSet();
            }
            else
            {
                var channel = (MidiInputChannel)FindByName(GetPortNamesRack().MidiOutputPorts, portName);
                // A PortConnection exists only for channels that were enabled when OnActivated
                // ran, so a known channel without one still yields null.
                if (channel != null && portConnections.ContainsKey(channel))
                    return portConnections[channel].GetLoopBackPort();
            }
        }

        return null;
    }

    /// <summary>
    /// Same selection rules as GetAvailableOutputNames, applied to audio output and input ports
    /// instead of MIDI ones.
    /// </summary>
    public override IEnumerable<string> GetAvailableBusNames(bool includeSubPatch)
    {
        IEnumerable<string> list = Enumerable.Empty<string>();

        if (GetContainer().CanDeactivate() || !includeSubPatch)
        {
            if (GetPortNamesRack() != null && GetContainer().CanActivate())
            {
                list = GetPortNamesRack().AudioOutputPorts
                    .Where(x => x.Enabled)
                    .Select(x => x.Name);

                if (HostController.GetInstance().ShowLoopBackPorts)
                {
                    // Also show loop back ports
                    list = list.Concat(GetPortNamesRack().AudioInputPorts.Where(x => x.Enabled).Select(x => "__CANTABILE_INTERNAL__" + x.Name));
                }
            }
        }

        var rack = GetContainer() as Rack;
        if (rack == null)
            return list;

        list = list.Concat(rack.GetAudioPorts().Where(x => !x.IsInput)
            .Select(w => w.Describe()));

        if (HostController.GetInstance().ShowLoopBackPorts)
        {
            list = list.Concat(rack.GetAudioPorts().Where(x => x.IsInput).Select(y => "__CANTABILE_INTERNAL__" + y.Describe()));
        }

        return list;
    }

    /// <summary>
    /// Mirrors GetPortTarget for audio: a container output connector gives its primary bus, a
    /// loop-back connector its input bus, and names-rack entries give the input node's output bus
    /// or the bus's gain buffer.
    /// </summary>
    public override MixerChannelGroup GetBusSource(string portName)
    {
        var connector = FindOutputConnector(portName);
        if (connector != null)
        {
            return connector.GetPrimaryBus();
        }

        var loopBack = FindLoopBackConnector(portName);
        if (loopBack != null)
        {
            return loopBack.GetInputBus();
        }

        if (GetPortNamesRack() != null && GetContainer().CanActivate())
        {
            if (portName.StartsWith("__CANTABILE_INTERNAL__"))
            {
                var node = (MidiRouterNode)FindByName(GetPortNamesRack().AudioInputPorts, portName.Substring(22));
                if (node != null)
                    return node.GetOutputBus();
            }
            else
            {
                var bus = (MidiRoutingPlugin)FindByName(GetPortNamesRack().AudioOutputPorts, portName);
                // The gain buffer is the BusPortSet made during activation, so for buses not
                // enabled at that time this returns null.
                if (bus != null && busPortSets.ContainsKey(bus))
                    return busPortSets[bus].GetBusBuffer();
            }
        }

        return null;
    }

    // Get the actual name of an output port
    public override string ResolvePortName(string portName)
    {
        // A container port resolves to its Describe() text, so an alias match returns the
        // canonical name rather than the alias that was passed in.
        var port = FindOutputPort(portName);
        if (port != null)
        {
            return port.Describe();
        }

        // Loop-back names of container ports are already canonical and come back unchanged.
        if (FindLoopBackInputPort(portName) != null)
            return portName;

        if (GetPortNamesRack() != null && GetContainer().CanActivate())
        {
            if (portName != null && portName.StartsWith("__CANTABILE_INTERNAL__"))
            {
                var loopback = (MidiInputTrack)FindByName(GetPortNamesRack().MidiInputPorts, portName.Substring(22));
                if (loopback != null)
                    return "__CANTABILE_INTERNAL__" + loopback.Name;
            }
            else
            {
                var channel = (MidiInputChannel)FindByName(GetPortNamesRack().MidiOutputPorts, portName);
                if (channel != null)
                    return channel.Name;
            }
        }

        return null;
    }

    /// <summary>
    /// Audio counterpart of ResolvePortName with the same order and the same null result when
    /// nothing matches.
    /// </summary>
    public override string ResolveBusName(string portName)
    {
        var connector = FindOutputConnector(portName);
        if (connector != null)
        {
            return connector.Describe();
        }

        if (FindLoopBackConnector(portName) != null)
            return portName;

        if (GetPortNamesRack() != null && GetContainer().CanActivate())
        {
            if (portName.StartsWith("__CANTABILE_INTERNAL__"))
            {
                var loopback = (MidiRouterNode)FindByName(GetPortNamesRack().AudioInputPorts, portName.Substring(22));
                if (loopback != null)
                    return "__CANTABILE_INTERNAL__" + loopback.Name;
            }
            else
            {
                var bus = (MidiRoutingPlugin)FindByName(GetPortNamesRack().AudioOutputPorts, portName);
                if (bus != null)
                    return bus.Name;
            }
        }

        return null;
    }

    /// <summary>
    /// Loop-back names are shown without the prefix, so "__CANTABILE_INTERNAL__Keys" becomes "-
    /// Keys", while "Main" becomes "Output Main".
    /// </summary>
    public override string FormatPortDisplayName(string portName)
    {
        if (portName != null && portName.StartsWith("__CANTABILE_INTERNAL__"))
            return string.Format(Localizer.Localize("- {0}"), portName.Substring(22));

        return string.Format(Localizer.Localize("Output {0}"), portName);
    }

    /// <summary>
    /// Builds the same text as FormatPortDisplayName.
    /// </summary>
    public override string FormatPortCaption(string portName)
    {
        if (portName != null && portName.StartsWith("__CANTABILE_INTERNAL__"))
            return string.Format(Localizer.Localize("- {0}"), portName.Substring(22));

        return string.Format(Localizer.Localize("Output {0}"), portName);
    }

    public float GetOutputGain()
    {
        return outputGain;
    }

    /// <summary>
    /// Stores the saved gain, pushes it into the graph only while active, marks the object
    /// modified, reports behaviour flag 1 to the state manager and then calls the registered change
    /// handlers.
    /// </summary>
    public void SetOutputGain(float value)
    {
        outputGain = value;

        if (IsActive())
            UpdateGains();

        OnModified();
        ModifyObject(stateManager.GetExternalBehaviourFlag(1), ModifySource.OutputPortsGain);

        if (outputGainChangedDelegate != null)
            outputGainChangedDelegate();
    }

    /// <summary>
    /// The trim gain is multiplied into the effective gain but is not marked modified, reported to
    /// the state manager or saved with the state.
    /// </summary>
    public void SetTrimGain(float value)
    {
        this.trimGain = value;
        if (IsActive())
            UpdateGains();
    }

    public void AddChangedHandler(Action callback)
    {
        outputGainChangedDelegate += callback;
    }

    public void RemoveChangedHandler(Action callback)
    {
        outputGainChangedDelegate -= callback;
    }

    /// <summary>
    /// The effective gain is the product of the two gains, for example 0.5 output gain and 0.8 trim
    /// give 0.4.
    /// </summary>
    private void UpdateGains()
    {
        float gain = outputGain * trimGain;

        var rack = GetContainer() as Rack;
        if (rack != null)
        {
            // For a Rack container the gain goes to every bus buffer and every audio output
            // connector, and the early return means the names rack's gain scale and the meter
            // group are left untouched in that case.
            EnumerableExtensions2.ForEach(busPortSets.Values, x => x.GetBusBuffer().SetGain(gain));
            EnumerableExtensions2.ForEach(rack.GetAudioPorts().Where(x => !x.IsInput), y => y.GetPrimaryBus().SetGain(gain));
            return;
        }

        // For other containers the gain is applied as a scale on the names rack and on the meter
        // group instead.
        if (GetPortNamesRack() != null)
            GetPortNamesRack().SetOutputGainScale(gain);
        meterGroup.SetOutputGain(gain);
    }

    // Connects an output channel to a loop back port
    private sealed class PortConnection
    {
        /// <summary>
        /// Labels both new nodes with the given name plus "_clb", points the wire at the new
        /// loop-back port and hooks the wire onto the source, so the source's signal also reaches
        /// the loop-back port.
        /// </summary>
        public PortConnection(MetronomeSettings rack, NativeHookHost source, string name)
        {
            this.source = source;
            this.loopBackPort = new NativeHookHost(true);
            this.loopBackPort.SetLabel(name + "_clb");
            this.wire = new AudioWire();
            this.wire.SetLabel(name + "_clb");
            this.wire.SetTarget(loopBackPort);
            source.GetHooks().Add(wire);
            wire.SetContainer(rack.GetMainGraph());
            loopBackPort.SetContainer(rack.GetMainGraph());
        }

        /// <summary>
        /// Takes the wire and port out of the graph and unhooks the wire from the source, while
        /// keeping both objects for Release.
        /// </summary>
        public void Detach()
        {
            wire.SetContainer(null);
            loopBackPort.SetContainer(null);
            wire.SetTarget(null);
            source.GetHooks().Remove(wire);
        }

        /// <summary>
        /// Disposes the wire and port and drops all references, so the connection cannot be used
        /// afterwards.
        /// </summary>
        public void Release()
        {
            wire.SetTarget(null);
            wire.Dispose();
            wire = null;
            loopBackPort.Dispose();
            loopBackPort = null;
            source = null;
        }

        public NativeHookHost GetLoopBackPort()
        {
            return loopBackPort;
        }

        public AudioWire GetWire()
        {
            return wire;
        }

        private NativeHookHost source;
        private NativeHookHost loopBackPort;
        private AudioWire wire;
    }

    // Mirrors an output bus into a buffer whose gain can be controlled
    private sealed class BusPortSet
    {
        /// <summary>
        /// Builds a buffer with one channel per bus channel, named after it, and a meter node fed
        /// by that buffer.
        /// </summary>
        public BusPortSet(MetronomeSettings rack, MidiRoutingPlugin bus)
        {
            this.busBuffer = new MixerChannelGroup();
            this.busBuffer.SetLabel(bus.Name + "_clb");
            foreach (AssignmentMap v in bus.GetChannels())
            {
                var channel = new ItemContainer();
                channel.SetLabel(v.Name);
                busBuffer.GetChannels().Add(channel);
            }

            this.busConnection = new MeterNode();
            this.busConnection.SetLabel(bus.Name + "_clb");
            this.busConnection.SetSourceNode(busBuffer);
            // Adds one sink per bus channel at unity gain, its slot set to the channel index, into
            // that channel's children; a two-channel bus gets sinks in slots 0 and 1, so the
            // buffer copies the bus and its own gain can then be set.
            for (int i = 0; i < bus.GetChannels().Count; i++)
            {
                var sink = new PanFadeEffect();
                sink.SetTarget(this.busConnection);
                sink.SetSlot(i);
                sink.SetOutputGain(1.0f);
                sinks.Add(sink);
                bus.GetMidiTrack().GetChannels()[i].GetChildren().Add(sink);
            }
            busBuffer.SetContainer(rack.GetMainGraph());
            busConnection.SetContainer(rack.GetMainGraph());
        }

        /// <summary>
        /// Only removes the buffer and meter node from the graph; the sinks stay attached to the
        /// bus channels until Release.
        /// </summary>
        public void Detach()
        {
            busConnection.SetContainer(null);
            busBuffer.SetContainer(null);
        }

        public void Release()
        {
            // Each sink is removed from whichever owner currently holds it before the nodes are
            // disposed.
            sinks.ForEach(x => x.GetOwner().GetChildren().Remove(x));
            busBuffer.Dispose();
            busBuffer = null;
            busConnection.Dispose();
            busConnection = null;
        }

        public MixerChannelGroup GetBusBuffer()
        {
            return busBuffer;
        }

        public MeterNode GetBusConnection()
        {
            return busConnection;
        }

        private MixerChannelGroup busBuffer;
        private MeterNode busConnection;
        private List<PanFadeEffect> sinks = new List<PanFadeEffect>();
    }

    /// <summary>
    /// Both dictionaries are filled in OnActivated and emptied only in OnReleased, so entries
    /// outlive a deactivation; the indexer assignment used there replaces an existing entry for the
    /// same key instead of throwing.
    /// </summary>
    Dictionary<MidiInputChannel, PortConnection> portConnections = new Dictionary<MidiInputChannel, PortConnection>();
    Dictionary<MidiRoutingPlugin, BusPortSet> busPortSets = new Dictionary<MidiRoutingPlugin, BusPortSet>();
    /// <summary>
    /// Gathers the meter nodes of the bus buffers and the primary routes of the rack's output
    /// connectors, and is reset on each activation and deactivation.
    /// </summary>
    MeterGroup meterGroup = new MeterGroup();

    /// <summary>
    /// The saved gain, stored and restored through SaveState and LoadState under flag 1.
    /// </summary>
    [Configurable("outputGain")] float outputGain = 1.0f;
    private float trimGain = 1.0f;
    private Action outputGainChangedDelegate;
    [Configurable("stateManager", IsRequired = true)] private ObjectStateStore<OutputPortsState> stateManager;

    /// <summary>
    /// The order matters: bus buffers must exist before UpdateGains runs, because the gain is
    /// applied to the entries of busPortSets.
    /// </summary>
    public override void OnActivated()
    {
        meterGroup.Reset();

        // Create bus buffers
        if (GetContainer().CanActivate())
        {
            // Only enabled audio outputs get a buffer; a bus enabled later has none until the next
            // activation.
            foreach (var bus in GetPortNamesRack().AudioOutputPorts.Where(x => x.Enabled))
            {
                var set = new BusPortSet(GetPortNamesRack(), bus);
                busPortSets[bus] = set;
                meterGroup.AddAllChildren(set.GetBusConnection());
            }
        }

        var rack = GetContainer() as Rack;
        if (rack != null)
        {
            EnumerableExtensions2.ForEach(rack.GetAudioPorts().Where(x => !x.IsInput), AddConnectorRoute);
        }

        // Apply current gains
        UpdateGains();

        // Create loop back connections
        if (GetContainer().CanActivate())
        {
            foreach (var channel in GetPortNamesRack().MidiOutputPorts.Where(x => x.Enabled))
            {
                // Each connection is labelled with the document's display name, which assumes the
                // container is a RackDocument.
                var connection = new PortConnection(GetPortNamesRack(), channel.GetNode(), (GetContainer() as RackDocument).GetDisplayName());
                portConnections[channel] = connection;
            }
        }

        base.OnActivated();
    }

    /// <summary>
    /// Dictionary entries are only detached here and stay available for a later OnActivated or
    /// OnReleased.
    /// </summary>
    public override void OnDeactivated()
    {
        base.OnDeactivated();

        EnumerableExtensions2.ForEach(busPortSets.Values, x => x.Detach());
        meterGroup.Reset();
        EnumerableExtensions2.ForEach(portConnections.Values, x => x.Detach());
    }

    /// <summary>
    /// Release runs on the values still stored after deactivation, and clearing the dictionaries
    /// afterwards stops a second release from reaching them.
    /// </summary>
    public override void OnReleased()
    {
        base.OnReleased();

        EnumerableExtensions2.ForEach(busPortSets.Values, x => x.Release());
        busPortSets.Clear();

        EnumerableExtensions2.ForEach(portConnections.Values, x => x.Release());
        portConnections.Clear();
    }

    // Some remapping from the legacy state object to new stuff
    [Configurable("states", IsHidden = true)] private Dictionary<long, OutputPortsState> UpdatedSavedStates { set { stateManager.SetStates(value); } }
    [Configurable("stateBehaviour", IsHidden = true)] private int UpdatedStateBehaviour { set { stateManager.SetBehaviour(value); } }

    /// <summary>
    /// One saved snapshot; each field is covered by one behaviour flag: 1 gain, 2 notes, 4 colour.
    /// </summary>
    private sealed class OutputPortsState : BehaviourSettings
    {
        [Configurable("outputGain")]
        public float OutputGain;

        [Configurable("userNotes")]
        public string UserNotes;

        [Configurable("slotColor")]
        public BasicColor SlotColor;
    }

    string IStateful<OutputPortsState>.ObjectKindName { get { return "Output Port Settings"; } }

    /// <summary>
    /// Captures all three fields whatever flags are passed; the flags are only consulted when
    /// loading and merging.
    /// </summary>
    OutputPortsState IStateful<OutputPortsState>.SaveState(FlagSet objectIds)
    {
        return new OutputPortsState()
        {
            OutputGain = GetOutputGain(),
            UserNotes = GetUserNotes(),
            SlotColor = this.Color
        };
    }

    /// <summary>
    /// Only SavedBehaviour is set, so OutputGain stays at the float default of 0 and UserNotes
    /// stays null.
    /// </summary>
    OutputPortsState IStateful<OutputPortsState>.CreateMissingState()
    {
        return new OutputPortsState()
        {
            SavedBehaviour = 0,
        };
    }

    /// <summary>
    /// Applies only the flagged fields; restoring the gain goes through SetOutputGain and therefore
    /// also triggers its modification and handler side effects.
    /// </summary>
    void IStateful<OutputPortsState>.LoadState(OutputPortsState state, FlagSet objectIds)
    {
        if (objectIds.Contains(1))
            SetOutputGain(state.OutputGain);
        if (objectIds.Contains(2))
            SetUserNotes(state.UserNotes);
        if (objectIds.Contains(4))
            Color = state.SlotColor;
    }

    /// <summary>
    /// Overwrites the flagged fields of state1 in place with those of state2; unflagged fields of
    /// state1 are kept.
    /// </summary>
    void IStateful<OutputPortsState>.MergeStates(OutputPortsState state1, OutputPortsState state2, FlagSet outputIds)
    {
        if (outputIds.Contains(1))
            state1.OutputGain = state2.OutputGain;
        if (outputIds.Contains(2))
            state1.UserNotes = state2.UserNotes;
        if (outputIds.Contains(4))
            state1.SlotColor = state2.SlotColor;
    }

    void IStateful<OutputPortsState>.SetModified(bool value)
    {
        GetContainer().MarkModified(value, ModifySource.OutputPortsStateManager);
    }

    public string GetStateTitle()
    {
        return string.Format("Behaviour: {0}", StateSummary);
    }

    #region Saved State Handling

    /// <summary>
    /// The indexes listed here are the flag values that LoadState and MergeStates test.
    /// </summary>
    IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
    {
        yield return new IndexedText(1, Localizer.Localize("Output Gain"));
        yield return new IndexedText(2, Localizer.Localize("User Notes"));
        yield return new IndexedText(4, Localizer.Localize("Color"));
    }

    IStateManager IStatefulObject.GetStateManager()
    {
        return stateManager;
    }

    string IStatefulObject.GetObjectKindName() { return Localizer.Localize("Patch Loads"); }
    RackDocument IStatefulObject.GetDocument() { return GetContainer() as RackDocument; }

    /// <summary>
    /// A lazy iterator, so it reads the dictionaries and the rack's ports at the moment it is
    /// enumerated; it yields bus buffers, loop-back wires, output connector buses and MIDI output
    /// bindings, in that order.
    /// </summary>
    private IEnumerable<ILifecycle> EnumerateLifecycleObjects()
    {
        foreach (var set in busPortSets.Values)
            yield return set.GetBusBuffer();

        foreach (var connection in portConnections.Values)
            yield return connection.GetWire();

        var rack = GetContainer() as Rack;
        if (rack != null)
        {
            foreach (var item in rack.GetAudioPorts().Where(x => !x.IsInput))
                yield return item.GetPrimaryBus();

            foreach (var item in rack.GetMidiPorts().Where(x => !x.IsInput))
                yield return item.GetBinding();
        }
    }

    #endregion

    /// <summary>
    /// Hands the callback on together with every lifecycle object, for the helper to call once all
    /// of them are complete.
    /// </summary>
    void ILifecycle.WhenComplete(Action callback)
    {
        EnumerableExtensions3.WhenAllComplete(EnumerateLifecycleObjects(), callback);
    }

    void ILifecycle.Release()
    {
        EnumerableExtensions3.ReleaseAll(EnumerateLifecycleObjects());
    }

    void ILifecycle.Start()
    {
        EnumerableExtensions3.StartAll(EnumerateLifecycleObjects());
    }

    public ActivityState GetHostObject()
    {
        return GetContainer().GetTemplatePath();
    }

    /// <summary>
    /// True only when the container is a Rack whose host rack exists and is in running mode.
    /// </summary>
    public override bool HasActiveStream()
    {
        var rack = GetContainer() as Rack;
        if (rack != null && rack.GetHostRack() != null && rack.GetHostRack().GetRunMode() == RunMode.Running)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Used as the per-connector action during activation to register the connector's primary route
    /// with the meter group.
    /// </summary>
    private void AddConnectorRoute(AudioPort2 connector)
    {
        meterGroup.AddAllChildren(connector.GetPrimaryRoute());
    }
}
