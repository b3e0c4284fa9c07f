/*
 * Routes audio from a source object's node into a target's channel group. Each connection gets its
 * own meter node, plus one pan/fade cable for each channel it feeds, and all of these are kept in
 * a list so that gain changes, fades and removals reach them. Connect builds the cables,
 * BeginDisconnect silences the matching ones, and Disconnect detaches them and drops the
 * connection. One gain level is shared by every connection and is exposed as parameter 100. A
 * state store saves and restores the enabled flag, source port, target, gain and notes as groups
 * selected by the flags 1, 2, 4, 8 and 16.
 */
using System;
using System.Collections.Generic;
using Cantabile;
using Cantabile.Racks;

internal sealed class AudioRouteObject : Connection, IStatefulObject, IStateful<AudioRouteObject.RouteState>
{
    /// <summary>
    /// Holds the saved route states. Renames, conflict checks and the configuration setters below
    /// all go through this store.
    /// </summary>
    [Configurable("stateManager", IsRequired = true)]
    private ObjectStateStore<RouteState> _stateStore;

    /// <summary>
    /// One entry is added per successful Connect, in call order. Connect does not check for
    /// duplicates, so the same source port, target and target port can appear more than once.
    /// </summary>
    private List<RouteConnection> _connections = new List<RouteConnection>();

    [Configurable("gainLevel")]
    float _gainLevel = 1;

    public AudioRouteObject()
    {
        _stateStore = new ObjectStateStore<RouteState>(this, 13, 31);
    }

    // Update saved states following target rename
    public override bool OnTargetRenamed(RoutableObjectKind old_kind, string old_name, string new_name)
    {
        // The result is true if the base reports a change or if at least one saved state was
        // retargeted to the new name.
        bool r = base.OnTargetRenamed(old_kind, old_name, new_name);

        foreach (var s in _stateStore.EnumerateStates())
        {
            // A state is retargeted only when both its kind and its name match the old values, so
            // an object of another kind with the same name is left alone.
            if (s.targetKind == old_kind && s.targetName == old_name)
            {
                s.targetName = new_name;
                r = true;
            }
        }

        return r;
    }

    public AudioOutput2 CurrentProcessor()
    {
        // Returns the processor of the most recently added connection, or null when nothing is
        // connected.
        if (_connections.Count != 0)
            return _connections[_connections.Count - 1].processor;

        return null;
    }

    public override void Connect(string source_port, RoutableObject target, string target_port)
    {
        // Find the source node
        var sourceNode = GetSourceObject().FindAudioNode(source_port);
        // When either lookup fails, the method returns before base.Connect, so nothing is recorded
        // for that port pair.
        if (sourceNode == null)
            return;

        // Find the target channel group
        var group = target.FindDevice(target_port);
        if (group == null)
            return;

        var connection = new RouteConnection
        {
            owner = this,
            nodeName = source_port,
            endpoint = target,
            portName = target_port,
            portGroup = group,
            processor = new MeterNode(),
        };
        _connections.Add(connection);
        connection.processor.SetSourceNode(sourceNode);
        connection.processor.SetGain(_gainLevel);

        // Cables are created silent (output gain 0) with the current gain as trim. They are
        // registered on the connection so that later fades, gain changes and Disconnect can find
        // them.
        Func<int, float, PanFadeEffect> createCable = (channel, level) =>
        {
            var cable = new PanFadeEffect(connection.processor, channel, level);
            cable.SetTrimGain(_gainLevel);
            cable.SetOutputGain(0f);
            connection.cables.Add(cable);
            return cable;
        };

        // Example: a mono source into a stereo group gives two cables, both reading channel 0 at
        // level 1.
        if (sourceNode.GetChannelCount() == 1)
        {
            // Mono source feeds every target channel
            for (int i = 0; i < group.GetChannels().Count; i++)
                group.GetChannels()[i].GetChildren().Add(createCable(0, 1f));
        }
        else if (group.GetChannels().Count == 1 && sourceNode.GetChannelCount() > 1)
        {
            // Mix all source channels down into the single target channel
            for (int i = 0; i < sourceNode.GetChannelCount(); i++)
                group.GetChannels()[0].GetChildren().Add(createCable(i, 1f / sourceNode.GetChannelCount()));
        }
        else
        {
            // Channel to channel
            for (int i = 0; i < Math.Min(sourceNode.GetChannelCount(), group.GetChannels().Count); i++)
                group.GetChannels()[i].GetChildren().Add(createCable(i, 1f));
        }

        // Fade in
        foreach (var cable in connection.cables)
            cable.SetOutputGain(1f);

        // The meter node joins the source node's container, and Disconnect clears this again with
        // SetContainer(null).
        connection.processor.SetContainer((sourceNode as AttachableObject).GetContainer());
        connection.processor.SetLabel(StringTable2.Lookup(-1952163318));
        OnRoutingChanged();

        base.Connect(source_port, target, target_port);
    }

    public override void BeginDisconnect(string source_port, RoutableObject target, string target_port)
    {
        // Every matching connection is silenced, not just the first. The cables stay attached to
        // their channels until Disconnect removes them.
        for (int i = _connections.Count - 1; i >= 0; i--)
        {
            var connection = _connections[i];
            if (connection.nodeName == source_port && connection.endpoint == target && connection.portName == target_port)
            {
                // Fade out
                foreach (var cable in connection.cables)
                    cable.SetOutputGain(0f);
            }
        }

        base.BeginDisconnect(source_port, target, target_port);
    }

    public override void Disconnect(string source_port, RoutableObject target, string target_port)
    {
        // Walking backwards lets RemoveAt drop an entry without skipping the one after it. Every
        // match is removed, and routing-changed is raised once per removal.
        for (int i = _connections.Count - 1; i >= 0; i--)
        {
            var connection = _connections[i];
            if (connection.nodeName == source_port && connection.endpoint == target && connection.portName == target_port)
            {
                // Each cable is removed from the child list of the channel that owns it, which
                // undoes the Add calls made in Connect.
                foreach (var cable in connection.cables)
                    cable.GetOwner().GetChildren().Remove(cable);

                _connections[i].processor.SetContainer(null);
                _connections[i].processor.SetSourceNode(null);
                _connections.RemoveAt(i);
                OnRoutingChanged();
            }
        }

        base.Disconnect(source_port, target, target_port);
    }

    #region Inheritable Settable Parameters

    public float GetGainLevel()
    {
        return _gainLevel;
    }

    public void SetGainLevel(float value)
    {
        // The stored value is updated first, so connections created later by Connect pick it up
        // too.
        _gainLevel = value;
        foreach (var connection in _connections)
        {
            connection.processor.SetGain(_gainLevel);
            foreach (var cable in connection.cables)
                cable.SetTrimGain(_gainLevel);
        }
        OnSettingsChanged();
        // 100 is the same id used by SpecialParameter.GainLevel and by the binding point, so bound
        // controls see the change.
        Parameters.NotifyChanged(100);
    }

    #endregion

    #region Saved States

    [Configurable("states", IsHidden = true)]
    Dictionary<long, RouteState> UpdatedSavedStates
    {
        set
        {
            _stateStore.SetStates(value);
        }
    }

    [Configurable("stateBehaviour", IsHidden = true)]
    int UpdatedStateBehaviour
    {
        set
        {
            _stateStore.SetBehaviour(value);
        }
    }
    #endregion

    #region IStateful<RouteState> Members

    string IStateful<RouteState>.ObjectKindName
    {
        get { return StringTable2.Lookup(-1952163276); }
    }

    RouteState IStateful<RouteState>.SaveState(FlagSet flags)
    {
        // Captures every group regardless of the flags passed in. LoadState and MergeStates then
        // decide which groups take effect.
        return new RouteState
        {
            sourcePort = GetSourcePort(),
            targetKind = GetTargetKind(),
            targetName = GetTargetName(),
            targetPort = GetTargetPort(),
            enabled = Enabled,
            gainLevel = GetGainLevel(),
            userNotes = UserNotes,
        };
    }

    RouteState IStateful<RouteState>.CreateMissingState()
    {
        // A filler state for objects that have no saved entry: only behaviour bit 1 is set, with
        // enabled false.
        return new RouteState { SavedBehaviour = 1, enabled = false };
    }

    void IStateful<RouteState>.LoadState(RouteState a, FlagSet b)
    {
        // Each flag restores one group: 1 enabled, 2 source port, 4 target kind, name and port
        // together, 8 gain, 16 notes. These match the indices in GetBehaviourSettings.
        if (b.Contains(1))
            Enabled = a.enabled;

        if (b.Contains(2))
            SetSourcePort(a.sourcePort);

        if (b.Contains(4))
        {
            SetTargetKind(a.targetKind);
            SetTargetName(a.targetName);
            SetTargetPort(a.targetPort);
        }

        if (b.Contains(8))
            SetGainLevel(a.gainLevel);

        if (b.Contains(16))
            UserNotes = a.userNotes;
    }

    void IStateful<RouteState>.MergeStates(RouteState a, RouteState b, FlagSet dirty)
    {
        // Copies only the groups marked dirty from b into a, using the same flag-to-group mapping
        // as LoadState.
        if (dirty.Contains(1))
            a.enabled = b.enabled;

        if (dirty.Contains(2))
            a.sourcePort = b.sourcePort;

        if (dirty.Contains(4))
        {
            a.targetKind = b.targetKind;
            a.targetName = b.targetName;
            a.targetPort = b.targetPort;
        }

        if (dirty.Contains(8))
            a.gainLevel = b.gainLevel;

        if (dirty.Contains(16))
            a.userNotes = b.userNotes;
    }

    void IStateful<RouteState>.SetModified(bool a)
    {
        GetSourceObject().GetHost().MarkModified(a, ModifySource.AudioRouteStateManager);
    }
    #endregion

    #region IStatefulObject Members

    /// <summary>
    /// The title is the source object's own state title combined with this route's source port.
    /// </summary>
    public string GetStateTitle() => string.Format(StringTable2.Lookup(-1952163289), ((IStatefulObject)GetSourceObject()).GetStateTitle(), sourcePort);

    IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
    {
        return new[] {
            new IndexedText(1, Localizer.Localize(StringTable2.Lookup(-1952088050))),
            new IndexedText(2, Localizer.Localize(StringTable2.Lookup(-1952163122))),
            new IndexedText(4, Localizer.Localize(StringTable2.Lookup(-1952163080))),
            new IndexedText(8, Localizer.Localize(StringTable2.Lookup(-1952163094))),
            new IndexedText(16, Localizer.Localize(StringTable2.Lookup(-1952088004))),
        };
    }

    IStateManager IStatefulObject.GetStateManager()
    {
        return _stateStore;
    }

    string IStatefulObject.GetObjectKindName()
    {
        return Localizer.Localize(StringTable2.Lookup(-1952163318));
    }

    RackDocument IStatefulObject.GetDocument()
    {
        return GetSourceObject().GetHost() as RackDocument;
    }

    public override IEnumerable<BindingPoint> GetBindingPoints(bool includeInputs, bool includeOutputs)
    {
        foreach (var bindingPoint in base.GetBindingPoints(includeInputs, includeOutputs))
            yield return bindingPoint;

        // Appended after all base binding points. Its id 100 lets SetParameter and GetParameter
        // route it to the gain level.
        yield return new BindingPoint(100, StringTable2.Lookup(-1952163311), Localizer.Localize(StringTable2.Lookup(-1952132733)), BindingPointKind.GainLevel, BindingPointParameterKind.None);
    }

    public override void SetParameter(int p, float value, uint transactionOwner, int parameterIndex)
    {
        switch ((SpecialParameter)p)
        {
        // Only id 100 is handled here, and every other id goes to the base implementation.
        case SpecialParameter.GainLevel:
            SetGainLevel(value);
            break;

        default:
            base.SetParameter(p, value, transactionOwner, parameterIndex);
            break;
        }
    }

    public override float GetParameter(int p)
    {
        switch ((SpecialParameter)p)
        {
        case SpecialParameter.GainLevel:
            return GetGainLevel();

        default:
            return base.GetParameter(p);
        }
    }

    public override bool HasStateConflicts
    {
        get
        {
            // Reports no conflicts when the state management feature is absent or when the store
            // does not track the target group (flag 4).
            if (!AppInfo.HasEdition(FeatureFlag.StateManagement))
                return false;

            if (!_stateStore.GetBehaviourFlag(4))
                return false;

            foreach (var i in _stateStore.EnumerateStates())
            {
                // Example: a state with SavedBehaviour 5 (bits 1 and 4) whose targetName differs
                // from the current one makes this return true. A state without bit 4 is never
                // compared.
                if ((i.SavedBehaviour & 4) != 0)
                {
                    if (i.targetKind != targetKind || i.targetName != targetName || i.targetPort != targetPort)
                        return true;
                }
            }

            return false;
        }
    }
    #endregion

    private enum SpecialParameter
    {
        GainLevel = 100,
    }

    /// <summary>
    /// The data saved per state. Its fields are grouped by the same flags that LoadState and
    /// MergeStates test.
    /// </summary>
    public sealed class RouteState : BehaviourSettings
    {
        [Configurable("sourcePort")]
        public string sourcePort;

        [Configurable("targetKind")]
        public RoutableObjectKind targetKind;

        [Configurable("targetName")]
        public string targetName;

        [Configurable("targetPort")]
        public string targetPort;

        [Configurable("enabled")]
        public bool enabled;

        [Configurable("gainLevel")]
        public float gainLevel;

        [Configurable("userNotes")]
        public string userNotes;
    }

    /// <summary>
    /// Tracks one live connection: the names it was made with (which Disconnect matches on), its
    /// meter node, and the cables it added to target channels.
    /// </summary>
    private sealed class RouteConnection
    {
        public AudioRouteObject owner;
        public string nodeName;
        public RoutableObject endpoint;
        public string portName;
        public MixerChannelGroup portGroup;
        public MeterNode processor;
        public List<PanFadeEffect> cables = new List<PanFadeEffect>();
    }
}
