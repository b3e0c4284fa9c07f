/*
 * Carries MIDI from a source port to a target port and keeps its filter settings (channel mask,
 * program, key range, transpose, velocity curve, condition CC, notes-only) in the ChannelLink held
 * by _settings. Each new connection builds an ActiveRoute around a copy of those settings and
 * attaches it to the endpoint and the target's hook. That route's link then becomes _settings, so
 * later property setters edit the live route. A replaced or removed route is detached and stays in
 * _activeRoutes until its settings complete or its target updates, when Teardown drops it. The
 * IStateful members save, load and merge RouteState snapshots one flag-selected group at a time,
 * and the binding members expose transpose as a bindable value and as step commands.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cantabile;
using Cantabile.Core;
using Cantabile.Racks;
using PetaJson;

public sealed class MidiRoute : Connection, FilterDocument, IDescribable, ILogSource, IStatefulObject, ColorTarget,
                                IStateful<MidiRoute.RouteState>, IJsonLoaded
{
    /// <summary>
    /// The link every property setter writes into. It starts standalone, and each OnRouteAdded
    /// replaces it with the new route's link, so edits go to whichever route is current.
    /// </summary>
    ChannelLink _settings = new ChannelLink();
    /// <summary>
    /// Each ActiveRoute attached and not yet torn down, including detached routes still waiting for
    /// their settings to complete. Teardown removes entries, and emptying the list clears the
    /// shared transpose source.
    /// </summary>
    List<ActiveRoute> _activeRoutes = new List<ActiveRoute>();
    /// <summary>
    /// The route most recently attached by OnRouteAdded. It is null before the first connection,
    /// and again once that route is removed or forgotten.
    /// </summary>
    ActiveRoute _currentRoute;
    /// <summary>
    /// Multicast delegate invoked by RaiseChanged. It is only replaced through the compare-and-swap
    /// loops in AddChangeListener and RemoveChangeListener.
    /// </summary>
    Action _changeListeners;

    [Configurable("enableSourceProgramNumber")]
    bool _enableSourceProgramNumber;

    /// <summary>
    /// Kept even while the program filter is disabled. UpdateSourceProgramNumber decides whether
    /// this number or -1 reaches _settings, and ResetToDefaults restores the same initial value.
    /// </summary>
    [Configurable("sourceProgramNumber")]
    int _sourceProgramNumber = 8421376;

    /// <summary>
    /// The key range is kept here as well as in _settings, so the getters return the last value set
    /// even when the edition check keeps it out of the link.
    /// </summary>
    int _keyRangeMin;
    int _keyRangeMax = 127;
    /// <summary>
    /// The route's own transpose. The amount written to _settings also includes the shared
    /// transpose source unless that is ignored (see UpdateTransposeValue).
    /// </summary>
    int _transpose;
    CurveMapping _velocityCurve = new CurveMapping();

    [Configurable("ignoreSharedTranspose")]
    bool _ignoreSharedTranspose;

    [Configurable("showKeyRange")]
    bool _showKeyRange;

    [Configurable("keyRangeColor")]
    BasicColor _keyRangeColor = BasicColor.Auto;

    /// <summary>
    /// The shared transpose source. While it is set, UpdateTransposeValue is registered as its
    /// change handler, so shared changes are re-applied to _settings.
    /// </summary>
    ChangeNotifier _transposeModifier;

    [Configurable("enableConditionCC")]
    bool _enableConditionCC;

    [Configurable("conditionCC")]
    int _conditionCC;

    /// <summary>
    /// Filter group hooked onto the target's connector by ActiveRoute.Attach. Its Updated callback
    /// is set to NotifyModified in the constructor.
    /// </summary>
    [Configurable("midiFilter", IsRequired = true)]
    ChannelGroup _midiFilter;

    /// <summary>
    /// Logging handler set by StartLogging. Routes added while it is non-null are bound to it at
    /// once in OnRouteAdded.
    /// </summary>
    Action<MidiMessage> _monitorHandler;

    [Configurable("stateManager", IsRequired = true)]
    ObjectStateStore<RouteState> _stateManager;

    /// <summary>
    /// Endpoint node that SetRouteBinding points at the current route's endpoint container and
    /// view.
    /// </summary>
    EndpointNode _routeBinding;

    /// <summary>
    /// The filter's Updated callback calls NotifyModified, so edits made inside the filter mark
    /// this object modified. The velocity curve instance is handed to _settings so both start from
    /// the same curve.
    /// </summary>
    public MidiRoute()
    {
        var filter = new ChannelGroup();
        filter.SetLabel(StringTable2.Get(-1952161750));
        _midiFilter = filter;
        _midiFilter.Updated = NotifyModified;
        _stateManager = new ObjectStateStore<RouteState>(this, 917, 0x1fff);
        _velocityCurve = new CurveMapping();
        _settings.SetVelocityCurve(_velocityCurve);
    }

    /// <summary>
    /// Builds the link for a new route from the current settings. Channel mask and target channel
    /// are always copied. The program, key range, transpose, velocity curve, condition and
    /// notes-only values are copied only with the MidiRouteFilters edition, so without it a new
    /// route carries channel routing alone. The curve comes from the _velocityCurve field, not from
    /// _settings.
    /// </summary>
    ChannelLink CreateSettings()
    {
        var link = new ChannelLink();
        link.SetSourceChannelMask(_settings.GetSourceChannelMask());
        link.SetTargetChannel(_settings.GetTargetChannel());

        if (AppInfo.HasEdition(FeatureFlag.MidiRouteFilters))
        {
            link.SetSourceProgram(_settings.GetSourceProgram());
            link.SetKeyRangeMin(_settings.GetKeyRangeMin());
            link.SetKeyRangeMax(_settings.GetKeyRangeMax());
            link.SetTranspose(_settings.GetTranspose());
            link.SetVelocityCurve(_velocityCurve);
            link.SetConditionCC(_settings.GetConditionCC());
            link.SetConditionOperator(_settings.GetConditionOperator());
            link.SetConditionValue(_settings.GetConditionValue());
            link.SetNotesOnly(_settings.GetNotesOnly());
        }

        return link;
    }

    /// <summary>
    /// After the base rename, also rewrites targetName in every saved state whose kind and name
    /// match. The result is true if either the base call or any state changed. For example,
    /// renaming "A" to "B" updates all states aimed at "A" of that kind.
    /// </summary>
    public override bool RenameTarget(RoutableObjectKind kind, string oldName, string newName)
    {
        bool renamed = base.RenameTarget(kind, oldName, newName);
        foreach (var state in _stateManager.EnumerateStates())
        {
            if (state.targetKind == kind && state.targetName == oldName)
            {
                state.targetName = newName;
                renamed = true;
            }
        }
        return renamed;
    }

    /// <summary>
    /// Refreshes the link of every active route, detached ones included. Walking from the end keeps
    /// the unvisited indices valid if an entry leaves the list during the loop.
    /// </summary>
    public override void OnUpdate()
    {
        base.OnUpdate();
        for (int i = _activeRoutes.Count - 1; i >= 0; i--)
        {
            if (_activeRoutes[i].settings != null)
            {
                _activeRoutes[i].settings.Refresh();
            }
        }
    }

    protected override void OnInitialize()
    {
        base.OnInitialize();
    }

    protected override void OnDispose()
    {
        base.OnDispose();
    }

    // Called whenever a connection is made
    public override void OnRouteAdded(string sourcePort, RoutableObject target, string targetPort)
    {
        // With the SharedTranspose edition, hooks the host's transpose tracker as the shared
        // source. SetTransposeSource returns early if it is already hooked, so repeated
        // connections don't add handlers twice.
        if (AppInfo.HasEdition(FeatureFlag.SharedTranspose))
        {
            SetTransposeSource(HostController.GetInstance().GetTransposeTracker());
        }

        // The route binding is lifted off here and restored further down, once _currentRoute is
        // the new route. SetRouteBinding then retargets it to the new endpoint's container and
        // view.
        var binding = GetRouteBinding();
        SetRouteBinding(null);

        var endpoint = GetParent().FindChild(sourcePort);
        // A previous current route is detached but stays in _activeRoutes until its settings
        // complete. Only when no route is current is the shared filter moved into the new
        // endpoint's container.
        if (_currentRoute != null)
        {
            _currentRoute.Detach();
            _currentRoute = null;
        }
        else
        {
            _midiFilter.SetContainer(endpoint.GetContainer());
            _midiFilter.SetLabel(StringTable2.Get(-1952161773));
        }

        // CreateSettings copies from _settings, which still belongs to the previous route, so the
        // new route inherits the latest edits.
        _currentRoute = new ActiveRoute()
        {
            owner = this,
            sourceName = sourcePort,
            target = target,
            targetName = targetPort,
            settings = CreateSettings(),
            midiFilter = _midiFilter,
            parameterBinding = null,
            endpoint = endpoint,
            connector = target.FindHook(targetPort),
        };
        _currentRoute.Attach();

        // If logging is running, the new route's output is bound too, so monitoring continues
        // across reconnection.
        if (_monitorHandler != null)
        {
            _currentRoute.BindOutput(GetParent().GetHostInfo().GetAudioCore(), _monitorHandler);
        }

        // From here on, the setters edit the new route's link.
        _settings = _currentRoute.settings;
        _activeRoutes.Add(_currentRoute);
        SetRouteBinding(binding);

        base.OnRouteAdded(sourcePort, target, targetPort);
    }

    /// <summary>
    /// Detaches every active route whose source port, target object and target port all match; the
    /// target is compared by reference. Detached routes stay listed until their teardown, and
    /// _currentRoute is cleared if it was among them.
    /// </summary>
    public override void OnRouteRemoved(string sourcePort, RoutableObject target, string targetPort)
    {
        for (int i = _activeRoutes.Count - 1; i >= 0; i--)
        {
            var route = _activeRoutes[i];
            if (route.sourceName == sourcePort && route.target == target && route.targetName == targetPort)
            {
                route.Detach();
                _midiFilter.SetContainer(null);
                if (route == _currentRoute)
                {
                    _currentRoute = null;
                }
            }
        }

        base.OnRouteRemoved(sourcePort, target, targetPort);
    }

    public override void OnRouteChanged(string sourcePort, RoutableObject target, string targetPort)
    {
        base.OnRouteChanged(sourcePort, target, targetPort);
    }

    /// <summary>
    /// Called by ActiveRoute.OnTargetUpdated after teardown. It clears _currentRoute only when that
    /// route is the one being forgotten.
    /// </summary>
    void ForgetRoute(ActiveRoute route)
    {
        if (route == _currentRoute)
        {
            _currentRoute = null;
        }
    }

    /// <summary>
    /// Listeners run before NotifyModified. The snapshot test avoids invoking a null delegate when
    /// no listener is registered.
    /// </summary>
    void RaiseChanged()
    {
        if (_changeListeners != null)
        {
            _changeListeners.Invoke();
        }
        NotifyModified();
    }

    /// <summary>
    /// Lock-free add: combines the listener with a snapshot and publishes only if the field still
    /// holds that snapshot. Otherwise it retries with the value CompareExchange returned. If two
    /// threads add at once, one retries, so neither listener is lost.
    /// </summary>
    public void AddChangeListener(Action listener)
    {
        Action current = _changeListeners;
        Action original;
        do
        {
            original = current;
            var combined = (Action)Delegate.Combine(original, listener);
            current = Interlocked.CompareExchange(ref _changeListeners, combined, original);
        } while (current != original);
    }

    /// <summary>
    /// Same retry loop as AddChangeListener. Removing a listener that isn't present leaves the
    /// delegate as it was, so the first CompareExchange succeeds and the loop ends.
    /// </summary>
    public void RemoveChangeListener(Action listener)
    {
        Action current = _changeListeners;
        Action original;
        do
        {
            original = current;
            var remaining = (Action)Delegate.Remove(original, listener);
            current = Interlocked.CompareExchange(ref _changeListeners, remaining, original);
        } while (current != original);
    }

    /// <summary>
    /// Stored only in _settings, with no edition check. ResetToDefaults sets it to 0xFFFF.
    /// </summary>
    [Configurable("sourceChannelMask")]
    public uint SourceChannelMask
    {
        get { return _settings.GetSourceChannelMask(); }
        set
        {
            _settings.SetSourceChannelMask(value);
            RaiseChanged();
        }
    }

    /// <summary>
    /// Without the edition nothing reaches _settings, yet listeners are still notified. When the
    /// filter is disabled, -1 is sent instead of the stored number.
    /// </summary>
    void UpdateSourceProgramNumber()
    {
        if (AppInfo.HasEdition(FeatureFlag.MidiRouteFilters))
        {
            _settings.SetSourceProgram(_enableSourceProgramNumber ? _sourceProgramNumber : -1);
        }
        RaiseChanged();
    }

    public bool GetSourceProgramEnabled()
    {
        return _enableSourceProgramNumber;
    }

    /// <summary>
    /// Enabling and the number are independent, so turning the filter off and on again re-applies
    /// the number stored earlier.
    /// </summary>
    public void SetSourceProgramEnabled(bool value)
    {
        _enableSourceProgramNumber = value;
        UpdateSourceProgramNumber();
    }

    public int GetSourceProgramNumber()
    {
        return _sourceProgramNumber;
    }

    public void SetSourceProgramNumber(int value)
    {
        _sourceProgramNumber = value;
        UpdateSourceProgramNumber();
    }

    /// <summary>
    /// Marks the host rack document dirty so key range changes are redrawn. It does nothing while
    /// there is no parent or host.
    /// </summary>
    void UpdateKeyRangeDisplay()
    {
        if (GetParent() != null && GetParent().GetHost() != null)
        {
            ((RackDocument)GetParent().GetHost()).MarkDirty();
        }
    }

    protected override void OnEnabled()
    {
        base.OnEnabled();
        UpdateKeyRangeDisplay();
    }

    protected override void OnDisabled()
    {
        UpdateKeyRangeDisplay();
    }

    /// <summary>
    /// The local field is always updated, but _settings only with the edition. No check keeps the
    /// minimum at or below KeyRangeMax.
    /// </summary>
    [Configurable("keyRangeMin")]
    public int KeyRangeMin
    {
        get { return _keyRangeMin; }
        set
        {
            _keyRangeMin = value;

            if (AppInfo.HasEdition(FeatureFlag.MidiRouteFilters))
            {
                _settings.SetKeyRangeMin(value);
            }

            RaiseChanged();
            UpdateKeyRangeDisplay();
        }
    }

    [Configurable("keyRangeMax")]
    public int KeyRangeMax
    {
        get { return _keyRangeMax; }
        set
        {
            _keyRangeMax = value;

            if (AppInfo.HasEdition(FeatureFlag.MidiRouteFilters))
            {
                _settings.SetKeyRangeMax(value);
            }

            RaiseChanged();
            UpdateKeyRangeDisplay();
        }
    }

    /// <summary>
    /// The value is stored as given, with no clamping. The -64 to 63 range appears only in
    /// GetParameterRange. The final call notifies anything bound to the transpose value point.
    /// </summary>
    [Configurable("transpose")]
    public int Transpose
    {
        get { return _transpose; }
        set
        {
            _transpose = value;

            UpdateTransposeValue();
            RaiseChanged();
            UpdateKeyRangeDisplay();
            Bindings.NotifyChanged((int)BindingID.BindingIDSetTransposeValue);
        }
    }

    /// <summary>
    /// The field always takes the new curve, while _settings gets it only with the edition.
    /// ResetToDefaults assigns a fresh CurveMapping here.
    /// </summary>
    [Configurable("velocityCurve")]
    public CurveMapping VelocityCurve
    {
        get { return _velocityCurve; }
        set
        {
            _velocityCurve = value;

            if (AppInfo.HasEdition(FeatureFlag.MidiRouteFilters))
            {
                _settings.SetVelocityCurve(value);
            }

            RaiseChanged();
        }
    }

    /// <summary>
    /// Effective transpose is the route's own value plus the shared value, unless there is no
    /// source or it is ignored. For example, own 2 and shared 5 give 7, or 2 when ignored. Without
    /// the edition this does nothing.
    /// </summary>
    void UpdateTransposeValue()
    {
        if (AppInfo.HasEdition(FeatureFlag.MidiRouteFilters))
        {
            if (_transposeModifier == null || _ignoreSharedTranspose)
            {
                _settings.SetTranspose(_transpose);
                return;
            }

            _settings.SetTranspose(_transpose + _transposeModifier.ReadValue());
        }
    }

    public bool GetIgnoreSharedTranspose()
    {
        return _ignoreSharedTranspose;
    }

    /// <summary>
    /// Recomputes the effective transpose immediately. It raises NotifyPropertyChanged but not
    /// RaiseChanged, so change listeners are not called.
    /// </summary>
    public void SetIgnoreSharedTranspose(bool value)
    {
        _ignoreSharedTranspose = value;
        NotifyPropertyChanged();
        UpdateTransposeValue();
    }

    public bool GetShowKeyRange()
    {
        return _showKeyRange;
    }

    /// <summary>
    /// Display-only settings. They notify the property change and redraw but don't touch _settings
    /// or the change listeners.
    /// </summary>
    public void SetShowKeyRange(bool value)
    {
        _showKeyRange = value;
        NotifyPropertyChanged();
        UpdateKeyRangeDisplay();
    }

    public BasicColor GetKeyRangeColor()
    {
        return _keyRangeColor;
    }

    public void SetKeyRangeColor(BasicColor value)
    {
        _keyRangeColor = value;
        NotifyPropertyChanged();
        UpdateKeyRangeDisplay();
    }

    public string GetDefaultName()
    {
        return StringTable2.Get(-1952161591);
    }

    public ChangeNotifier GetTransposeSource()
    {
        return _transposeModifier;
    }

    /// <summary>
    /// The equality check stops the same handler being registered twice. The old source is unhooked
    /// before the new one is hooked. Passing null, as Teardown does when the last route goes, just
    /// unhooks, and the effective transpose is always recomputed.
    /// </summary>
    public void SetTransposeSource(ChangeNotifier value)
    {
        if (_transposeModifier == value)
        {
            return;
        }

        if (_transposeModifier != null)
        {
            _transposeModifier.RemoveChangeHandler(UpdateTransposeValue);
        }

        _transposeModifier = value;

        if (_transposeModifier != null)
        {
            _transposeModifier.AddChangeHandler(UpdateTransposeValue);
        }

        UpdateTransposeValue();
    }

    /// <summary>
    /// Kept only in _settings. ResetToDefaults sets -1.
    /// </summary>
    [Configurable("targetChannel")]
    public int TargetChannel
    {
        get { return _settings.GetTargetChannel(); }
        set
        {
            _settings.SetTargetChannel(value);
            RaiseChanged();
        }
    }

    /// <summary>
    /// Same pattern as UpdateSourceProgramNumber: the CC number while the condition is enabled, -1
    /// otherwise, and only with the edition.
    /// </summary>
    void UpdateEnableConditionCC()
    {
        if (AppInfo.HasEdition(FeatureFlag.MidiRouteFilters))
        {
            _settings.SetConditionCC(_enableConditionCC ? _conditionCC : -1);
        }
        RaiseChanged();
    }

    public bool GetConditionEnabled()
    {
        return _enableConditionCC;
    }

    public void SetConditionEnabled(bool value)
    {
        _enableConditionCC = value;
        UpdateEnableConditionCC();
    }

    public int GetConditionCC()
    {
        return _conditionCC;
    }

    public void SetConditionCC(int value)
    {
        _conditionCC = value;
        UpdateEnableConditionCC();
    }

    /// <summary>
    /// Written to _settings unconditionally, but CreateSettings carries it to a new route only with
    /// the edition. ConditionValue and NotesOnly behave the same way.
    /// </summary>
    [Configurable("conditionOperator")]
    public ComparisonOperator ConditionOperator
    {
        get { return _settings.GetConditionOperator(); }
        set
        {
            _settings.SetConditionOperator(value);
            RaiseChanged();
        }
    }

    [Configurable("conditionValue")]
    public int ConditionValue
    {
        get { return _settings.GetConditionValue(); }
        set
        {
            _settings.SetConditionValue(value);
            RaiseChanged();
        }
    }

    [Configurable("notesOnly")]
    public bool NotesOnly
    {
        get { return _settings.GetNotesOnly(); }
        set
        {
            _settings.SetNotesOnly(value);
            RaiseChanged();
        }
    }

    public ChannelGroup GetMidiFilter()
    {
        return _midiFilter;
    }

    /// <summary>
    /// True only when a current route exists and its link reports itself active.
    /// </summary>
    public bool HasCurrentRoute()
    {
        if (_currentRoute == null)
        {
            return false;
        }
        return _currentRoute.settings.IsActive();
    }

    public bool IsMidiFilterActive()
    {
        return _midiFilter.IsMuted();
    }

    /// <summary>
    /// Keeps the handler for routes added later and binds every route in _activeRoutes, including
    /// detached ones awaiting teardown.
    /// </summary>
    void ILogSource.StartLogging(Action<MidiMessage> handler)
    {
        _monitorHandler = handler;
        foreach (var route in _activeRoutes)
        {
            route.BindOutput(GetParent().GetHostInfo().GetAudioCore(), _monitorHandler);
        }
    }

    /// <summary>
    /// Clears the handler so new routes aren't bound, and unbinds every listed route.
    /// </summary>
    void ILogSource.StopLogging()
    {
        _monitorHandler = null;
        foreach (var route in _activeRoutes)
        {
            route.UnbindOutput();
        }
    }

    /// <summary>
    /// Re-runs the program and condition pushes so the enable flags and numbers loaded from JSON
    /// are combined in _settings. Key range values of -1 become 0 and 127.
    /// </summary>
    void IJsonLoaded.OnJsonLoaded(IJsonReader r)
    {
        UpdateSourceProgramNumber();
        UpdateEnableConditionCC();
        if (_keyRangeMin == -1)
            _keyRangeMin = 0;
        if (_keyRangeMax == -1)
            _keyRangeMax = 127;
    }

    /// <summary>
    /// Write-only hidden properties through which JSON loading hands the saved states and behaviour
    /// to the state store.
    /// </summary>
    [Configurable("states", IsHidden = true)]
    Dictionary<long, RouteState> UpdatedSavedStates
    {
        set { _stateManager.SetStates(value); }
    }

    [Configurable("stateBehaviour", IsHidden = true)]
    int UpdatedStateBehaviour
    {
        set { _stateManager.SetBehaviour(value); }
    }

    string IStateful<RouteState>.ObjectKindName
    {
        get { return StringTable2.Get(-1952161598); }
    }

    /// <summary>
    /// Captures every group regardless of the flags. The velocity curve is stored through Clone()
    /// rather than as the live instance.
    /// </summary>
    RouteState IStateful<RouteState>.SaveState(FlagSet flags)
    {
        return new RouteState()
        {
            sourcePort = GetSourcePort(),
            targetKind = GetTargetKind(),
            targetName = GetTargetName(),
            targetPort = GetTargetPort(),
            enabled = Enabled,
            sourceChannelMask = SourceChannelMask,
            sourceProgramEnabled = GetSourceProgramEnabled(),
            sourceProgramNumber = GetSourceProgramNumber(),
            keyRangeMin = KeyRangeMin,
            keyRangeMax = KeyRangeMax,
            showKeyRange = GetShowKeyRange(),
            keyRangeColor = GetKeyRangeColor(),
            transpose = Transpose,
            targetChannel = TargetChannel,
            conditionEnabled = GetConditionEnabled(),
            conditionCC = GetConditionCC(),
            conditionOperator = ConditionOperator,
            conditionValue = ConditionValue,
            userNotes = UserNotes,
            velocityCurve = VelocityCurve.Clone(),
            notesOnly = NotesOnly,
        };
    }

    /// <summary>
    /// Used where no state was saved: behaviour 1 with the route disabled.
    /// </summary>
    RouteState IStateful<RouteState>.CreateMissingState()
    {
        return new RouteState()
        {
            SavedBehaviour = 1,
            enabled = false,
        };
    }

    /// <summary>
    /// Each flag bit restores one group through the normal setters and accessors, so edition checks
    /// and change notifications apply as they would for user edits. Within a group the enable flag
    /// is set before its number. For example, flags 1|256 restore only enabled and transpose.
    /// </summary>
    void IStateful<RouteState>.LoadState(RouteState state, FlagSet flags)
    {
        if (flags.Contains(1))
        {
            Enabled = state.enabled;
        }
        if (flags.Contains(2))
        {
            SetSourcePort(state.sourcePort);
        }
        if (flags.Contains(4))
        {
            SetTargetKind(state.targetKind);
            SetTargetName(state.targetName);
            SetTargetPort(state.targetPort);
        }
        if (flags.Contains(8))
        {
            SourceChannelMask = state.sourceChannelMask;
        }
        if (flags.Contains(32))
        {
            SetSourceProgramEnabled(state.sourceProgramEnabled);
            SetSourceProgramNumber(state.sourceProgramNumber);
        }
        if (flags.Contains(128))
        {
            KeyRangeMin = state.keyRangeMin;
            KeyRangeMax = state.keyRangeMax;
            NotesOnly = state.notesOnly;
        }
        if (flags.Contains(4096))
        {
            SetShowKeyRange(state.showKeyRange);
            SetKeyRangeColor(state.keyRangeColor);
        }
        if (flags.Contains(256))
        {
            Transpose = state.transpose;
        }
        if (flags.Contains(2048))
        {
            VelocityCurve = state.velocityCurve.Clone();
        }
        if (flags.Contains(16))
        {
            TargetChannel = state.targetChannel;
        }
        if (flags.Contains(512))
        {
            SetConditionEnabled(state.conditionEnabled);
            SetConditionCC(state.conditionCC);
            ConditionOperator = state.conditionOperator;
            ConditionValue = state.conditionValue;
        }
        if (flags.Contains(1024))
        {
            UserNotes = state.userNotes;
        }
    }

    /// <summary>
    /// Copies the same groups under the same bits as LoadState, from source into target. A new
    /// saved field needs matching entries here, in LoadState, in SaveState and in
    /// GetBehaviourSettings.
    /// </summary>
    void IStateful<RouteState>.MergeStates(RouteState target, RouteState source, FlagSet flags)
    {
        if (flags.Contains(1))
        {
            target.enabled = source.enabled;
        }
        if (flags.Contains(2))
        {
            target.sourcePort = source.sourcePort;
        }
        if (flags.Contains(4))
        {
            target.targetKind = source.targetKind;
            target.targetName = source.targetName;
            target.targetPort = source.targetPort;
        }
        if (flags.Contains(8))
        {
            target.sourceChannelMask = source.sourceChannelMask;
        }
        if (flags.Contains(32))
        {
            target.sourceProgramEnabled = source.sourceProgramEnabled;
            target.sourceProgramNumber = source.sourceProgramNumber;
        }
        if (flags.Contains(128))
        {
            target.keyRangeMin = source.keyRangeMin;
            target.keyRangeMax = source.keyRangeMax;
            target.notesOnly = source.notesOnly;
        }
        if (flags.Contains(4096))
        {
            target.showKeyRange = source.showKeyRange;
            target.keyRangeColor = source.keyRangeColor;
        }
        if (flags.Contains(256))
        {
            target.transpose = source.transpose;
        }
        if (flags.Contains(2048))
        {
            target.velocityCurve = source.velocityCurve.Clone();
        }
        if (flags.Contains(16))
        {
            target.targetChannel = source.targetChannel;
        }
        if (flags.Contains(512))
        {
            target.conditionEnabled = source.conditionEnabled;
            target.conditionCC = source.conditionCC;
            target.conditionOperator = source.conditionOperator;
            target.conditionValue = source.conditionValue;
        }
        if (flags.Contains(1024))
        {
            target.userNotes = source.userNotes;
        }
    }

    /// <summary>
    /// Reports the modification to the host under the MidiRouteStateManager source. Without a
    /// parent it does nothing.
    /// </summary>
    void IStateful<RouteState>.SetModified(bool modified)
    {
        if (GetParent() != null)
        {
            GetParent().GetHost().MarkModified(modified, ModifySource.MidiRouteStateManager);
        }
    }

    public string GetStateTitle()
    {
        return string.Format(StringTable2.Get(-1952161550), ((IStatefulObject)GetParent()).GetStateTitle(), Name);
    }

    /// <summary>
    /// Pairs each bit used by LoadState and MergeStates with a localized label; the same twelve
    /// bits appear in all three. The array order is the listing order, not bit order.
    /// </summary>
    IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
    {
        return new IndexedText[]
        {
            new IndexedText(1, Localizer.Localize(StringTable2.Get(-1952088050))),
            new IndexedText(4, Localizer.Localize(StringTable2.Get(-1952161638))),
            new IndexedText(16, Localizer.Localize(StringTable2.Get(-1952161607))),
            new IndexedText(128, Localizer.Localize(StringTable2.Get(-1952093330))),
            new IndexedText(4096, Localizer.Localize(StringTable2.Get(-1952161628))),
            new IndexedText(256, Localizer.Localize(StringTable2.Get(-1952065429))),
            new IndexedText(2048, Localizer.Localize(StringTable2.Get(-1952093250))),
            new IndexedText(512, Localizer.Localize(StringTable2.Get(-1952094145))),
            new IndexedText(2, Localizer.Localize(StringTable2.Get(-1952163122))),
            new IndexedText(8, Localizer.Localize(StringTable2.Get(-1952098190))),
            new IndexedText(32, Localizer.Localize(StringTable2.Get(-1952161460))),
            new IndexedText(1024, Localizer.Localize(StringTable2.Get(-1952088004))),
        };
    }

    IStateManager IStatefulObject.GetStateManager()
    {
        return _stateManager;
    }

    string IStatefulObject.GetObjectKindName()
    {
        return Localizer.Localize(StringTable2.Get(-1952161773));
    }

    RackDocument IStatefulObject.GetDocument()
    {
        return GetParent().GetHost() as RackDocument;
    }

    public EndpointNode GetRouteBinding()
    {
        return _routeBinding;
    }

    /// <summary>
    /// The old binding is always detached first. The new one is attached only if a current route
    /// with an endpoint exists; otherwise it is just stored until the next call, which OnRouteAdded
    /// makes.
    /// </summary>
    public void SetRouteBinding(EndpointNode binding)
    {
        if (_routeBinding != null)
        {
            _routeBinding.SetContainer(null);
            _routeBinding.SetTarget(null);
        }

        _routeBinding = binding;

        if (_routeBinding != null && _currentRoute != null && _currentRoute.endpoint != null)
        {
            _routeBinding.SetContainer(_currentRoute.endpoint.GetContainer());
            _routeBinding.SetLabel(StringTable2.Get(-1952161773));
            _routeBinding.SetTarget(_currentRoute.endpoint.GetView());
        }
    }

    /// <summary>
    /// The setter goes through SetKeyRangeColor so the notification and redraw happen.
    /// </summary>
    BasicColor ColorTarget.Color
    {
        get { return _keyRangeColor; }
        set { SetKeyRangeColor(value); }
    }

    /// <summary>
    /// Every assignment goes through its setter, so each raises its own notifications. The program
    /// number is set before disabling and the CC before the condition's operator and value.
    /// Show-key-range, key range colour and ignore-shared-transpose are left unchanged.
    /// </summary>
    public void ResetToDefaults()
    {
        SourceChannelMask = 0xFFFF;
        TargetChannel = -1;
        SetSourceProgramNumber(8421376);
        SetSourceProgramEnabled(false);
        KeyRangeMin = 0;
        KeyRangeMax = 127;
        Transpose = 0;
        SetConditionEnabled(false);
        SetConditionCC(-1);
        ConditionOperator = ComparisonOperator.GreaterThanOrEqual;
        ConditionValue = 64;
        VelocityCurve = new CurveMapping();
        NotesOnly = false;
    }

    /// <summary>
    /// True only when the RouteStates edition is present, the store has behaviour flag 4 set, and
    /// some saved state with behaviour bit 4 names a different target kind, name or port from the
    /// connected one. Bit 4 is the target group that LoadState restores.
    /// </summary>
    public override bool NeedsRouteRefresh()
    {
        if (!AppInfo.HasEdition(FeatureFlag.RouteStates))
        {
            return false;
        }

        if (!_stateManager.GetBehaviourFlag(4))
        {
            return false;
        }

        foreach (var state in _stateManager.EnumerateStates())
        {
            if ((state.SavedBehaviour & 4) != 0)
            {
                if (state.targetKind != ConnectedTargetKind || state.targetName != ConnectedTargetName || state.targetPort != ConnectedTargetPort)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Yields the base points first, then the integer transpose value point. The six step commands
    /// are added only when forOutput is true.
    /// </summary>
    public override IEnumerable<BindingPoint> GetBindingPoints(bool forInput, bool forOutput)
    {
        foreach (var b in base.GetBindingPoints(forInput, forOutput))
            yield return b;

        yield return new BindingPoint(
            (int)BindingID.BindingIDSetTransposeValue,
            StringTable2.Get(-1952057390),
            Localizer.Localize(StringTable2.Get(-1952065429)),
            BindingPointKind.Integer,
            BindingPointParameterKind.None);

        if (forOutput)
        {
            yield return new BindingPoint(
                (int)BindingID.BindingIDTransposeUp,
                StringTable2.Get(-1952057406),
                Localizer.Localize(StringTable2.Get(-1952057364)),
                BindingPointKind.Command,
                BindingPointParameterKind.None);
            yield return new BindingPoint(
                (int)BindingID.BindingIDTransposeDown,
                StringTable2.Get(-1952057447),
                Localizer.Localize(StringTable2.Get(-1952057467)),
                BindingPointKind.Command,
                BindingPointParameterKind.None);
            yield return new BindingPoint(
                (int)BindingID.BindingIDTransposeUpOctave,
                StringTable2.Get(-1952057424),
                Localizer.Localize(StringTable2.Get(-1952058280)),
                BindingPointKind.Command,
                BindingPointParameterKind.None);
            yield return new BindingPoint(
                (int)BindingID.BindingIDTransposeDownOctave,
                StringTable2.Get(-1952058302),
                Localizer.Localize(StringTable2.Get(-1952058268)),
                BindingPointKind.Command,
                BindingPointParameterKind.None);
            yield return new BindingPoint(
                (int)BindingID.BindingIDTransposeUpC,
                StringTable2.Get(-1952058360),
                Localizer.Localize(StringTable2.Get(-1952058327)),
                BindingPointKind.Command,
                BindingPointParameterKind.None);
            yield return new BindingPoint(
                (int)BindingID.BindingIDTransposeDownC,
                StringTable2.Get(-1952058171),
                Localizer.Localize(StringTable2.Get(-1952058140)),
                BindingPointKind.Command,
                BindingPointParameterKind.None);
        }
    }

    /// <summary>
    /// Every case goes through the Transpose setter, and the base implementation runs afterwards
    /// even for IDs handled here.
    /// </summary>
    public override void ExecuteCommand(int nID, float param, uint epId, int channel)
    {
        switch ((BindingID)nID)
        {
            case BindingID.BindingIDTransposeUp:
                Transpose++;
                break;

            case BindingID.BindingIDTransposeDown:
                Transpose--;
                break;

            case BindingID.BindingIDTransposeUpOctave:
                Transpose += 12;
                break;

            case BindingID.BindingIDTransposeDownOctave:
                Transpose -= 12;
                break;

            // Moves to the next multiple of 12 strictly below the current value; C# % is zero only
            // on multiples, negatives included. From 5 it reaches 0, and from -3 it reaches -12.
            case BindingID.BindingIDTransposeDownC:
                {
                    int v = Transpose - 1;
                    while (v % 12 != 0)
                    {
                        v--;
                    }
                    Transpose = v;
                    break;
                }

            // Moves to the next multiple of 12 strictly above. From 5 it reaches 12, from 12 it
            // reaches 24, and from -3 it reaches 0.
            case BindingID.BindingIDTransposeUpC:
                {
                    int v = Transpose + 1;
                    while (v % 12 != 0)
                    {
                        v++;
                    }
                    Transpose = v;
                    break;
                }

            // The float is rounded with Math.Round's default midpoint-to-even rule, so 2.5 becomes
            // 2 and 3.5 becomes 4.
            case BindingID.BindingIDSetTransposeValue:
                Transpose = (int)Math.Round(param);
                break;
        }

        base.ExecuteCommand(nID, param, epId, channel);
    }

    public override float GetParameterValue(int nID)
    {
        switch ((BindingID)nID)
        {
            case BindingID.BindingIDSetTransposeValue:
                return Transpose;
        }

        return base.GetParameterValue(nID);
    }

    /// <summary>
    /// The range reported to bindings for the transpose value point.
    /// </summary>
    public override FloatRange GetParameterRange(int nID)
    {
        switch ((BindingID)nID)
        {
            case BindingID.BindingIDSetTransposeValue:
                return new FloatRange(-64f, 63f);
        }

        return base.GetParameterRange(nID);
    }

    /// <summary>
    /// IDs shared by GetBindingPoints, ExecuteCommand, GetParameterValue, GetParameterRange and the
    /// Transpose setter's notification.
    /// </summary>
    enum BindingID
    {
        BindingIDTransposeUp = 100,
        BindingIDTransposeDown = 101,
        BindingIDTransposeUpOctave = 102,
        BindingIDTransposeDownOctave = 103,
        BindingIDTransposeUpC = 104,
        BindingIDTransposeDownC = 105,
        BindingIDSetTransposeValue = 106,
    }

    /// <summary>
    /// One saved snapshot of a route. Its JSON keys match MidiRoute's own configurable names. The
    /// constructor makes states that lack the display keys default to showing the key range in the
    /// automatic colour.
    /// </summary>
    public sealed class RouteState : BehaviourSettings, IJsonLoaded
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

        [Configurable("sourceChannelMask")]
        public uint sourceChannelMask;

        [Configurable("enableSourceProgramNumber")]
        public bool sourceProgramEnabled;

        [Configurable("sourceProgramNumber")]
        public int sourceProgramNumber;

        [Configurable("keyRangeMin")]
        public int keyRangeMin;

        [Configurable("keyRangeMax")]
        public int keyRangeMax;

        [Configurable("transpose")]
        public int transpose;

        [Configurable("targetChannel")]
        public int targetChannel;

        [Configurable("enableConditionCC")]
        public bool conditionEnabled;

        [Configurable("conditionCC")]
        public int conditionCC;

        [Configurable("conditionOperator")]
        public ComparisonOperator conditionOperator;

        [Configurable("conditionValue")]
        public int conditionValue;

        [Configurable("userNotes")]
        public string userNotes;

        [Configurable("velocityCurve")]
        public CurveMapping velocityCurve;

        [Configurable("showKeyRange")]
        public bool showKeyRange;

        [Configurable("keyRangeColor")]
        public BasicColor keyRangeColor;

        [Configurable("notesOnly")]
        public bool notesOnly;

        public RouteState()
        {
            showKeyRange = true;
            keyRangeColor = BasicColor.Auto;
        }

        /// <summary>
        /// Normalizes -1 key range bounds to 0 and 127, as MidiRoute.OnJsonLoaded does.
        /// </summary>
        void IJsonLoaded.OnJsonLoaded(IJsonReader r)
        {
            if (keyRangeMin == -1)
                keyRangeMin = 0;
            if (keyRangeMax == -1)
                keyRangeMax = 127;
        }
    }

    public sealed class EmptyRouteState
    {
    }

    /// <summary>
    /// One connection's live wiring. Attach hooks it up, Detach swaps its filter for a copy and
    /// waits for the settings to complete, and Teardown removes it from the owner's list.
    /// </summary>
    sealed class ActiveRoute
    {
        public MidiRoute owner;
        public string sourceName;
        public RoutableObject target;
        public string targetName;
        public ChannelLink settings;
        public ChannelGroup midiFilter;
        public EndpointNode parameterBinding;
        public ConnectionNode endpoint;
        public NativeHookHost connector;
        /// <summary>
        /// Makes a second Detach a no-op.
        /// </summary>
        public bool attached;

        /// <summary>
        /// AddUnique keeps the link and filter from being listed twice. The filter is parented to
        /// this route's link, and the connector and target hooks are skipped when those are null.
        /// </summary>
        public void Attach()
        {
            attached = true;
            endpoint.GetItems().AddUnique(settings);
            midiFilter.SetParent(settings);
            if (connector != null)
            {
                connector.GetHooks().AddUnique(midiFilter);
            }
            if (target != null)
            {
                target.AddUpdated(OnTargetUpdated);
            }
        }

        /// <summary>
        /// Gives this route a cloned filter, labelled and placed in the old one's container. Any
        /// monitoring binding is re-pointed at the clone's outputs. The clone is hooked on the
        /// connector before the old filter is removed, with MoveTo from the old filter in between.
        /// Teardown is deferred until the link reports completion.
        /// </summary>
        public void Detach()
        {
            if (!attached)
            {
                return;
            }
            attached = false;

            var previous = midiFilter;
            midiFilter = Serializer.Clone<ChannelGroup>(previous);
            midiFilter.SetLabel(StringTable2.Get(-1952161773));
            midiFilter.SetContainer(previous.GetContainer());

            if (parameterBinding != null)
            {
                parameterBinding.SetTarget(null);
                parameterBinding.SetTarget(midiFilter.GetOutputs());
            }

            if (connector != null)
            {
                connector.GetHooks().AddUnique(midiFilter);
            }

            previous.MoveTo(midiFilter);

            if (connector != null)
            {
                connector.GetHooks().Remove(previous);
            }

            settings.WhenComplete(OnSettingsClosed);
        }

        void OnSettingsClosed()
        {
            Teardown();
        }

        /// <summary>
        /// A change on the target tears the route down at once and clears the owner's current route
        /// if it is this one.
        /// </summary>
        void OnTargetUpdated()
        {
            Teardown();
            owner.ForgetRoute(this);
        }

        /// <summary>
        /// Releases the link, unhooks the filter and target callback, and removes the route from
        /// the owner's list. When the list becomes empty, the owner's shared transpose source is
        /// cleared, which unregisters its handler.
        /// </summary>
        public void Teardown()
        {
            settings.Release();
            endpoint.GetItems().Remove(settings);
            if (connector != null)
            {
                connector.GetHooks().Remove(midiFilter);
            }
            target.RemoveUpdated(OnTargetUpdated);
            midiFilter.SetContainer(null);
            if (parameterBinding != null)
            {
                parameterBinding.SetContainer(null);
            }

            owner._activeRoutes.Remove(this);
            if (owner._activeRoutes.Count == 0)
            {
                owner.SetTransposeSource(null);
            }

            midiFilter.SetParent(null);
        }

        /// <summary>
        /// Creates a fresh monitoring endpoint wired to the handler and the filter's outputs, in
        /// the filter's container.
        /// </summary>
        public void BindOutput(AudioEngine engine, Action<MidiMessage> handler)
        {
            parameterBinding = new EndpointNode();
            parameterBinding.SetLabel(StringTable2.Get(-1952161790) + ((IDescribable)owner).GetTitle());
            parameterBinding.SetHandler(handler);
            parameterBinding.SetTarget(midiFilter.GetOutputs());
            parameterBinding.SetContainer(midiFilter.GetContainer());
            parameterBinding.SetLabel(StringTable2.Get(-1952161773));
        }

        /// <summary>
        /// Does nothing if no binding exists, so StopLogging can call it on every route.
        /// </summary>
        public void UnbindOutput()
        {
            if (parameterBinding != null)
            {
                parameterBinding.SetContainer(null);
                parameterBinding.SetTarget(null);
                parameterBinding = null;
            }
        }
    }
}
