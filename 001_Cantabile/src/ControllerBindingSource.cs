/*
 * Exposes a plugin host's run state, mix controls, program selection, text and per-level values as
 * numbered binding points that can be read, written and watched. Subclasses supply the target
 * host, data source and display name. When the subscription table gains subscribers, the object
 * registers as an engine observer and attaches to the current target, and engine changes
 * re-resolve the target through SetTarget. Host change events feed OnSetPropertiesChanged, which
 * compares each watched value with a cached copy and notifies only the ids that changed. Ids below
 * 1000 are BindingCommand values, and id 1000 + i addresses level i of the plugin instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile;
using Cantabile.Core;

internal abstract class ControllerBindingSource : IBindingTarget, BindingSource, IValueProvider, IBindingRangeProvider, IBindable, IEngineStateListener
{
    /// <summary>
    /// The host whose change events are currently subscribed, or null when detached. Only SetTarget
    /// assigns it and only DetachTarget clears it.
    /// </summary>
    PluginHost _set;
    /// <summary>
    /// Once Shutdown sets this, _cd_Callback stops adding or removing the engine observer, and
    /// ListBindingPoints starts including the per-level points.
    /// </summary>
    bool _keepAttached;
    /// <summary>
    /// The caches below start at sentinels (-1000, null, -1) so that the first comparison in
    /// OnSetPropertiesChanged differs and notifies each id. The -1000 floats lie outside every
    /// range GetBindingRange reports.
    /// </summary>
    RunMode _runMode = (RunMode)(-1000);
    bool? _bypass;
    bool? _mute;
    bool? _solo;
    float _gain = -1000f;
    float _pan = -1000f;
    float _balance = -1000f;
    float _mix = -1000f;
    float _morphPosition = -1000f;
    float _randomizeAmount = -1000f;
    bool? _constrainRandomization;
    int _selectedProgram = -1;
    /// <summary>
    /// The strings start as null, while OnSetPropertiesChanged substitutes string.Empty when there
    /// is no plugin, so the first pass notifies these ids too.
    /// </summary>
    string _name;
    string _metadataText;
    string _userNotes;
    BasicColor _color = BasicColor.Auto;
    /// <summary>
    /// The subscription table handed out by Notifier. Its StateChanged hook drives attach and
    /// detach in _cd_Callback, and its Notify calls carry binding ids.
    /// </summary>
    SubscriptionTable _cd = new SubscriptionTable();

    /// <summary>
    /// GetTarget is called afresh on every read, write and change pass, and nothing but _set keeps
    /// its result.
    /// </summary>
    protected abstract PluginHost GetTarget();
    protected abstract IBindingSource GetDataSource();
    protected abstract string GetDisplayName();

    public ControllerBindingSource()
    {
        // Wired in the constructor so that subscription changes reach _cd_Callback from the first
        // subscriber on.
        _cd.StateChanged = _cd_Callback;
    }

    void _cd_Callback()
    {
        // After Shutdown the observer registration stays as it is.
        if (_keepAttached)
        {
            return;
        }

        if (_cd.HasSubscribers())
        {
            // With subscribers present, registers for engine changes and attaches to the current
            // target, which also publishes fresh values.
            HostController.GetInstance().AddObserver(this);
            SetTarget(GetTarget());
            return;
        }

        // With no subscribers only the engine observer is removed. The target's change handlers
        // stay attached until SetTarget or DetachTarget replaces them.
        HostController.GetInstance().RemoveObserver(this);
    }

    void IEngineStateListener.OnEngineStateChanged()
    {
        // Engine changes can change which host GetTarget returns, and SetTarget ignores the call
        // when the instance is the same.
        SetTarget(GetTarget());
    }

    protected void SetTarget(PluginHost target)
    {
        // Returning early for the same instance keeps its handlers from being added a second time.
        if (ReferenceEquals(_set, target))
            return;

        // Old handlers are removed before new ones are added, so at most one host feeds this
        // object.
        DetachTarget();
        if (target != null)
        {
            _set = target;
            _set.AddParameterChanged(OnSetPropertyChanged);
            _set.AddContentChanged(OnSetPropertiesChanged);
        }

        // This also runs for a null target: the caches fall back to zero or empty values and every
        // id whose value changed is notified.
        OnSetPropertiesChanged();
    }

    protected void DetachTarget()
    {
        if (_set != null)
        {
            _set.RemoveParameterChanged(OnSetPropertyChanged);
            _set.RemoveContentChanged(OnSetPropertiesChanged);
            _set = null;
        }
    }

    protected void Shutdown()
    {
        _keepAttached = true;
        SetTarget(GetTarget());
    }

    private void OnSetPropertyChanged(int index, float value)
    {
        // A parameter change at index i is announced as id 1000 + i, the id range that the level
        // binding points use.
        _cd.Notify(1000 + index);
    }

    private void OnSetPropertiesChanged()
    {
        // Reads from GetTarget() rather than _set, so the values reflect whatever the subclass
        // returns now.
        var plugin = GetTarget();

        var runMode = plugin != null ? plugin.GetRunMode() : default(RunMode);
        if (_runMode != runMode)
        {
            var oldRunMode = _runMode;
            _runMode = runMode;

            // A run-state flag is notified when either the old or the new mode is its mode, so
            // both the flag turning off and the one turning on fire. For example, Running to
            // Suspended notifies IsRunning, IsSuspended and RunState, while IsStopped fires only
            // when either side is default(RunMode).
            if (oldRunMode == RunMode.Running || runMode == RunMode.Running)
                _cd.Notify((int)BindingCommand.IsRunning);
            if (oldRunMode == RunMode.Suspended || runMode == RunMode.Suspended)
                _cd.Notify((int)BindingCommand.IsSuspended);
            if (oldRunMode == default(RunMode) || runMode == default(RunMode))
                _cd.Notify((int)BindingCommand.IsStopped);
            _cd.Notify((int)BindingCommand.RunState);
        }

        bool bypass = plugin != null ? plugin.GetAudioBypass() : false;
        // A null cache means no value has been read yet, so the first pass notifies.
        if (_bypass == null || _bypass != bypass)
        {
            _bypass = bypass;
            _cd.Notify((int)BindingCommand.Bypass);
        }

        // The mute cache follows GetSolo and the solo cache follows GetSoloControl, the same
        // getters GetBindingValue uses for these ids.
        bool mute = plugin != null ? plugin.GetSolo() : false;
        if (_mute == null || _mute != mute)
        {
            _mute = mute;
            _cd.Notify((int)BindingCommand.Mute);
        }

        bool solo = plugin != null ? plugin.GetSoloControl() : false;
        if (_solo == null || _solo != solo)
        {
            _solo = solo;
            _cd.Notify((int)BindingCommand.Solo);
        }

        // Without a plugin the float properties read as 0, and the -1000 sentinel makes sure the
        // first pass still notifies.
        float gain = plugin != null ? plugin.GetGain() : 0;
        if (_gain != gain)
        {
            _gain = gain;
            _cd.Notify((int)BindingCommand.Gain);
        }

        float pan = plugin != null ? plugin.GetPanPosition() : 0;
        if (_pan != pan)
        {
            _pan = pan;
            _cd.Notify((int)BindingCommand.Pan);
        }

        float balance = plugin != null ? plugin.GetFadePosition() : 0;
        if (_balance != balance)
        {
            _balance = balance;
            _cd.Notify((int)BindingCommand.Balance);
        }

        float morphPosition = plugin != null ? plugin.GetMorphPosition() : 0;
        if (_morphPosition != morphPosition)
        {
            _morphPosition = morphPosition;
            _cd.Notify((int)BindingCommand.MorphPosition);
        }

        float randomizeAmount = plugin != null ? plugin.GetRandomizeAmount() : 0;
        if (_randomizeAmount != randomizeAmount)
        {
            _randomizeAmount = randomizeAmount;
            _cd.Notify((int)BindingCommand.RandomizeAmount);
        }

        bool constrain = plugin != null ? plugin.GetConstrainRandomization() : false;
        if (_constrainRandomization == null || _constrainRandomization != constrain)
        {
            _constrainRandomization = constrain;
            _cd.Notify((int)BindingCommand.ConstrainRandomization);
        }

        float mix = plugin != null ? plugin.GetWetDryBalance() : 0;
        if (_mix != mix)
        {
            _mix = mix;
            _cd.Notify((int)BindingCommand.Mix);
        }

        int selectedProgram = plugin != null ? plugin.SelectedProgram : 0;
        if (_selectedProgram != selectedProgram)
        {
            _selectedProgram = selectedProgram;
            // A program change notifies both ProgramIndex and ProgramPosition, because
            // GetBindingValue derives the position from the index.
            _cd.Notify((int)BindingCommand.ProgramIndex);
            _cd.Notify((int)BindingCommand.ProgramPosition);
        }

        // Empty when either the plugin or its instance is missing.
        var metadataText = plugin == null ? string.Empty : (plugin.GetPluginInstance() == null ? string.Empty : plugin.GetPluginInstance().GetMetadataText());
        if (metadataText != _metadataText)
        {
            _metadataText = metadataText;
            _cd.Notify((int)BindingCommand.MetadataText);
        }

        var name = plugin != null ? plugin.ReadName() : string.Empty;
        if (name != _name)
        {
            _name = name;
            _cd.Notify((int)BindingCommand.Name);
        }

        var userNotes = plugin != null ? plugin.GetUserNotes() : string.Empty;
        if (userNotes != _userNotes)
        {
            _userNotes = userNotes;
            _cd.Notify((int)BindingCommand.UserNotes);
        }

        BasicColor color = plugin != null ? plugin.Color : default(BasicColor);
        if (color != _color)
        {
            _color = color;
            _cd.Notify((int)BindingCommand.Color);
        }
    }

    IBindingSource BindingSource.GetResolvedFrom()
    {
        return GetDataSource();
    }

    string BindingSource.GetBindingDisplayName()
    {
        return GetDisplayName();
    }

    /// <summary>
    /// Callers subscribe through this table, and the subscriber count drives attach and detach
    /// through _cd_Callback.
    /// </summary>
    public SubscriptionTable Notifier()
    {
        return _cd;
    }

    string BindingSource.GetPickerDescription(bool withType)
    {
        return Localizer.Localize(StringTable2.Get(-1952079013));
    }

    /// <summary>
    /// Lazy iterator: points are produced as the caller enumerates. The base points are always
    /// listed, includeExtended adds exclusive mute, program stepping and selection, and editor
    /// toggles, and includeIndexed adds the program, metadata and run-state points. With both flags
    /// set, ProgramIndex and ProgramPosition are yielded twice, once from each section.
    /// </summary>
    IEnumerable<BindingPoint> BindingSource.ListBindingPoints(bool includeIndexed, bool includeExtended)
    {
        yield return new BindingPoint(
            (int)BindingCommand.Suspend,
            StringTable2.Get(-1952159856),
            Localizer.Localize(StringTable2.Get(-1952159866)),
            BindingPointKind.Switch,
            BindingPointParameterKind.None);

        yield return new BindingPoint(
            (int)BindingCommand.Bypass,
            StringTable2.Get(-1952159827),
            Localizer.Localize(StringTable2.Get(-1952159840)),
            BindingPointKind.Switch,
            BindingPointParameterKind.None);

        yield return new BindingPoint(
            (int)BindingCommand.Mute,
            StringTable2.Get(-1952162453),
            Localizer.Localize(StringTable2.Get(-1952119031)),
            BindingPointKind.Switch,
            BindingPointParameterKind.None);

        if (includeExtended)
        {
            yield return new BindingPoint(
                (int)BindingCommand.ExclusiveMute,
                StringTable2.Get(-1952160973),
                Localizer.Localize(StringTable2.Get(-1952160801)),
                BindingPointKind.Switch,
                BindingPointParameterKind.None);
        }

        yield return new BindingPoint(
            (int)BindingCommand.Solo,
            StringTable2.Get(-1952160822),
            Localizer.Localize(StringTable2.Get(-1952131928)),
            BindingPointKind.Switch,
            BindingPointParameterKind.None);

        yield return new BindingPoint(
            (int)BindingCommand.Gain,
            StringTable2.Get(-1952163311),
            Localizer.Localize(StringTable2.Get(-1952132733)),
            BindingPointKind.GainLevel,
            BindingPointParameterKind.None);

        yield return new BindingPoint(
            (int)BindingCommand.Mix,
            StringTable2.Get(-1952163729),
            Localizer.Localize(StringTable2.Get(-1952163742)),
            BindingPointKind.Float,
            BindingPointParameterKind.None);

        yield return new BindingPoint(
            (int)BindingCommand.Pan,
            StringTable2.Get(-1952163824),
            Localizer.Localize(StringTable2.Get(-1952131549)),
            BindingPointKind.Float,
            BindingPointParameterKind.None);

        yield return new BindingPoint(
            (int)BindingCommand.Balance,
            StringTable2.Get(-1952163830),
            Localizer.Localize(StringTable2.Get(-1952131448)),
            BindingPointKind.Float,
            BindingPointParameterKind.None);

        yield return new BindingPoint(
            (int)BindingCommand.MorphPosition,
            StringTable2.Get(-1952160681),
            Localizer.Localize(StringTable2.Get(-1952142344)),
            BindingPointKind.Float,
            BindingPointParameterKind.None);

        yield return new BindingPoint(
            (int)BindingCommand.RandomizeAmount,
            StringTable2.Get(-1952160701),
            Localizer.Localize(StringTable2.Get(-1952142909)),
            BindingPointKind.Float,
            BindingPointParameterKind.None);

        yield return new BindingPoint(
            (int)BindingCommand.ConstrainRandomization,
            StringTable2.Get(-1952160663),
            Localizer.Localize(StringTable2.Get(-1952160752)),
            BindingPointKind.Switch,
            BindingPointParameterKind.None);

        yield return new BindingPoint(
            (int)BindingCommand.Randomize,
            StringTable2.Get(-1952160720),
            Localizer.Localize(StringTable2.Get(-1952143174)),
            BindingPointKind.Command,
            BindingPointParameterKind.None);

        if (includeExtended)
        {
            yield return new BindingPoint(
                (int)BindingCommand.NextProgram,
                StringTable2.Get(-1952163789),
                Localizer.Localize(StringTable2.Get(-1952079459)),
                BindingPointKind.Command,
                BindingPointParameterKind.None);

            yield return new BindingPoint(
                (int)BindingCommand.PreviousProgram,
                StringTable2.Get(-1952163806),
                Localizer.Localize(StringTable2.Get(-1952079438)),
                BindingPointKind.Command,
                BindingPointParameterKind.None);

            yield return new BindingPoint(
                (int)BindingCommand.SelectProgram,
                StringTable2.Get(-1952160736),
                Localizer.Localize(StringTable2.Get(-1952160571)),
                BindingPointKind.Command,
                BindingPointParameterKind.Popup);

            yield return new BindingPoint(
                (int)BindingCommand.ProgramPosition,
                StringTable2.Get(-1952163639),
                Localizer.Localize(StringTable2.Get(-1952163600)),
                BindingPointKind.Float,
                BindingPointParameterKind.None);

            yield return new BindingPoint(
                (int)BindingCommand.ProgramIndex,
                StringTable2.Get(-1952163691),
                Localizer.Localize(StringTable2.Get(-1952163655)),
                BindingPointKind.Index,
                BindingPointParameterKind.None);

            yield return new BindingPoint(
                (int)BindingCommand.ParameterEditor,
                StringTable2.Get(-1952160536),
                Localizer.Localize(StringTable2.Get(-1952160620)),
                BindingPointKind.Switch,
                BindingPointParameterKind.None);

            yield return new BindingPoint(
                (int)BindingCommand.GuiEditor,
                StringTable2.Get(-1952160638),
                Localizer.Localize(StringTable2.Get(-1952160601)),
                BindingPointKind.Switch,
                BindingPointParameterKind.None);
        }

        if (includeIndexed)
        {
            // The indexed points pass their description strings unlocalized, unlike the points
            // above.
            yield return new BindingPoint(
                (int)BindingCommand.ProgramIndex,
                StringTable2.Get(-1952160438),
                StringTable2.Get(-1952160404),
                BindingPointKind.Index,
                BindingPointParameterKind.None);

            yield return new BindingPoint(
                (int)BindingCommand.ProgramPosition,
                StringTable2.Get(-1952160496),
                StringTable2.Get(-1952160459),
                BindingPointKind.Float,
                BindingPointParameterKind.None);

            yield return new BindingPoint(
                (int)BindingCommand.MetadataText,
                StringTable2.Get(-1952163491),
                StringTable2.Get(-1952163516),
                BindingPointKind.Object,
                BindingPointParameterKind.None);

            yield return new BindingPoint(
                (int)BindingCommand.IsRunning,
                StringTable2.Get(-1952160296),
                StringTable2.Get(-1952160312),
                BindingPointKind.Switch,
                BindingPointParameterKind.None);

            yield return new BindingPoint(
                (int)BindingCommand.IsSuspended,
                StringTable2.Get(-1952160261),
                StringTable2.Get(-1952160283),
                BindingPointKind.Switch,
                BindingPointParameterKind.None);

            yield return new BindingPoint(
                (int)BindingCommand.IsStopped,
                StringTable2.Get(-1952160362),
                StringTable2.Get(-1952160383),
                BindingPointKind.Switch,
                BindingPointParameterKind.None);

            yield return new BindingPoint(
                (int)BindingCommand.RunState,
                StringTable2.Get(-1952160333),
                StringTable2.Get(-1952160351),
                BindingPointKind.Integer,
                BindingPointParameterKind.None);
        }

        yield return new BindingPoint(
            (int)BindingCommand.Name,
            StringTable2.Get(-1952057854),
            StringTable2.Get(-1952057801),
            BindingPointKind.Object,
            BindingPointParameterKind.None);

        yield return new BindingPoint(
            (int)BindingCommand.UserNotes,
            StringTable2.Get(-1952103609),
            StringTable2.Get(-1952083670),
            BindingPointKind.Object,
            BindingPointParameterKind.None);

        yield return new BindingPoint(
            (int)BindingCommand.Color,
            StringTable2.Get(-1952163479),
            StringTable2.Get(-1952088030),
            BindingPointKind.Integer,
            BindingPointParameterKind.None);

        // Per-level points appear only after Shutdown has set _keepAttached, and GetTarget is
        // consulted only when enumeration reaches here. Level i gets id 1000 + i, with i in the
        // name format and i + 1 as the one-based number in the description. For example, 3 levels
        // yield ids 1000, 1001 and 1002.
        if (_keepAttached)
        {
            var plugin = GetTarget();
            var session = plugin == null ? null : plugin.GetPluginInstance();
            if (session != null)
            {
                for (int i = 0; i < session.GetLevelCount(); i++)
                {
                    yield return new BindingPoint(
                        1000 + i,
                        string.Format(StringTable2.Get(-1952159146), i),
                        string.Format(StringTable2.Get(-1952078601), i + 1, session.GetLabelOrNull(i)),
                        BindingPointKind.Float,
                        BindingPointParameterKind.None);
                }
            }
        }
    }

    void IBindingTarget.SetBindingValue(int id, float value, uint flags, int parameter)
    {
        // Writes go straight to the host from GetTarget, and with no host every id is ignored.
        // Switch ids turn the float into a bool through ParameterBinding.IsAboveHalf.
        var plugin = GetTarget();
        if (plugin == null)
            return;

        var session = plugin == null ? null : plugin.GetPluginInstance();
        if (id >= 1000)
        {
            // For level ids, a missing instance or an out-of-range index is ignored without error.
            if (session == null)
                return;

            var index = id - 1000;
            if (index >= 0 && index < session.GetLevelCount())
                session.SetLevel(index, value, true);
            return;
        }

        switch ((BindingCommand)id)
        {
            case BindingCommand.Suspend:
                plugin.SetRunMode(ParameterBinding.IsAboveHalf(value) ? RunMode.Suspended : RunMode.Running);
                return;
            case BindingCommand.Bypass:
                plugin.SetAudioBypass(ParameterBinding.IsAboveHalf(value));
                return;
            case BindingCommand.Mute:
                plugin.SetSolo(ParameterBinding.IsAboveHalf(value));
                return;
            case BindingCommand.ExclusiveMute:
                // Exclusive mute goes through the host returned by GetHost rather than through the
                // plugin itself.
                plugin.GetHost().SetExclusiveEnabled(plugin, ParameterBinding.IsAboveHalf(value));
                return;
            case BindingCommand.Solo:
                plugin.SetSoloControl(ParameterBinding.IsAboveHalf(value));
                return;
            case BindingCommand.SelectProgram:
                // SelectProgram uses the picker's parameter rather than value, and accepts only 0
                // to GetLatency() - 1.
                if (session == null || session.GetLatency() < 1)
                    return;
                if (parameter >= 0 && parameter < session.GetLatency())
                    session.SeekTo(parameter);
                return;
            case BindingCommand.ProgramPosition:
                {
                    if (session == null || session.GetLatency() < 1)
                        return;
                    // Spreads 0..1 across indices 0..GetLatency()-1, and the +0.49 makes the step
                    // up happen at .51 rather than .5. With 5 entries, a value of 0.5 gives
                    // 4*0.5+0.49 = 2.49, which becomes 2, and 0.63 gives 2.52+0.49 = 3.01, which
                    // becomes 3.
                    var programIndex = (int)((session.GetLatency() - 1) * value + 0.49);
                    session.SeekTo(programIndex);
                    return;
                }
            case BindingCommand.ProgramIndex:
                {
                    if (session == null)
                        return;
                    // The cast truncates, so 2.9 selects 2, and results out of range are ignored.
                    var programIndex = (int)value;
                    if (programIndex >= 0 && programIndex < session.GetLatency())
                        session.SeekTo(programIndex);
                    return;
                }
            case BindingCommand.NextProgram:
                plugin.StepProgram(1);
                return;
            case BindingCommand.PreviousProgram:
                plugin.StepProgram(-1);
                return;
            case BindingCommand.Gain:
                plugin.SetGain(value);
                return;
            case BindingCommand.Mix:
                plugin.SetWetDryBalance(value);
                return;
            case BindingCommand.Pan:
                plugin.SetPanPosition(value);
                return;
            case BindingCommand.Balance:
                plugin.SetFadePosition(value);
                return;
            case BindingCommand.MorphPosition:
                plugin.SetMorphPosition(value);
                return;
            case BindingCommand.RandomizeAmount:
                plugin.SetRandomizeAmount(value);
                return;
            case BindingCommand.ConstrainRandomization:
                plugin.SetConstrainRandomization(ParameterBinding.IsAboveHalf(value));
                return;
            case BindingCommand.Randomize:
                plugin.RandomizeMorph();
                return;
            case BindingCommand.ParameterEditor:
                plugin.SetParameterEditorOpen(ParameterBinding.IsAboveHalf(value));
                return;
            case BindingCommand.GuiEditor:
                plugin.SetGuiEditorOpen(ParameterBinding.IsAboveHalf(value));
                return;
            case BindingCommand.Color:
                // Accepts only 0 to 15, the range GetBindingRange reports for Color, and fractions
                // truncate, so 3.7 sets colour 3.
                if (value >= 0 && value <= 15)
                    plugin.Color = (BasicColor)(int)value;
                return;
            default:
                return;
        }
    }

    public float GetBindingValue(int id)
    {
        // Every id returns 0 when there is no host, and level ids out of range also give 0. Ids
        // with no case here, such as Name, NextProgram or Randomize, throw
        // NotImplementedException.
        var plugin = GetTarget();
        if (plugin == null)
            return 0;

        var session = plugin == null ? null : plugin.GetPluginInstance();
        if (id >= 1000)
        {
            var index = id - 1000;
            if (session != null && index >= 0 && index < session.GetLevelCount())
                return session.GetLevel(index);
            return 0;
        }

        // Program reads go through the host's IPerformanceControl view, while SetBindingValue
        // writes through the instance's SeekTo.
        IPerformanceControl performance = plugin;
        switch ((BindingCommand)id)
        {
            case BindingCommand.ParameterEditor:
                return plugin.IsParameterEditorOpen() ? 1 : 0;
            case BindingCommand.GuiEditor:
                return plugin.IsGuiEditorOpen() ? 1 : 0;
            case BindingCommand.Suspend:
            case BindingCommand.IsSuspended:
                return plugin.GetRunMode() == RunMode.Suspended ? 1 : 0;
            case BindingCommand.Mute:
            // Mute and ExclusiveMute report the same state.
            case BindingCommand.ExclusiveMute:
                return plugin.GetSolo() ? 1 : 0;
            case BindingCommand.Solo:
                return plugin.GetSoloControl() ? 1 : 0;
            case BindingCommand.IsRunning:
                return plugin.GetRunMode() == RunMode.Running ? 1 : 0;
            case BindingCommand.IsStopped:
                return plugin.GetRunMode() == default(RunMode) ? 1 : 0;
            case BindingCommand.RunState:
                return (int)plugin.GetRunMode();
            case BindingCommand.Bypass:
                return plugin.GetAudioBypass() ? 1 : 0;
            case BindingCommand.Gain:
                return plugin.GetGain();
            case BindingCommand.Mix:
                return plugin.GetWetDryBalance();
            case BindingCommand.Pan:
                return plugin.GetPanPosition();
            case BindingCommand.Balance:
                return plugin.GetFadePosition();
            case BindingCommand.MorphPosition:
                return plugin.GetMorphPosition();
            case BindingCommand.ConstrainRandomization:
                return plugin.GetConstrainRandomization() ? 1 : 0;
            case BindingCommand.RandomizeAmount:
                return plugin.GetRandomizeAmount();
            case BindingCommand.ProgramPosition:
                return ParameterBinding.NormalizeValue(performance.GetProgramIndex(), performance.GetProgramCount());
            case BindingCommand.ProgramIndex:
                return performance.GetProgramIndex();
            case BindingCommand.Color:
                return (int)plugin.Color;
            default:
                throw new NotImplementedException(StringTable2.Get(-1952159114));
        }
    }

    object IValueProvider.GetObjectValue(int id)
    {
        // With no host every id, unsupported ones included, returns string.Empty instead of
        // throwing. Otherwise only Name, UserNotes and MetadataText are handled.
        var plugin = GetTarget();
        if (plugin == null)
            return string.Empty;

        var session = plugin == null ? null : plugin.GetPluginInstance();
        switch ((BindingCommand)id)
        {
            case BindingCommand.Name:
                return plugin.ReadName();
            case BindingCommand.UserNotes:
                return plugin.GetUserNotes();
            case BindingCommand.MetadataText:
                if (session != null)
                    return session.GetMetadataText();
                return string.Empty;
            default:
                throw new NotImplementedException(StringTable2.Get(-1952159215));
        }
    }

    public FloatRange GetBindingRange(int id)
    {
        // Level ids always span 0 to 1. Only the listed commands have a range, and all other ids,
        // including Gain and the switch ids, throw NotImplementedException.
        if (id >= 1000)
            return new FloatRange(0, 1);

        switch ((BindingCommand)id)
        {
            case BindingCommand.RunState:
                return new FloatRange(0, 2);
            case BindingCommand.Mix:
                return new FloatRange(0, 1);
            case BindingCommand.Pan:
                return new FloatRange(-1, +1);
            case BindingCommand.Balance:
                return new FloatRange(-1, +1);
            case BindingCommand.MorphPosition:
                return new FloatRange(0, 1);
            case BindingCommand.RandomizeAmount:
                return new FloatRange(0, 1);
            case BindingCommand.ProgramPosition:
                return new FloatRange(0, 1);
            case BindingCommand.Color:
                return new FloatRange(0, 15);
            default:
                throw new NotImplementedException(StringTable2.Get(-1952159192));
        }
    }

    #region Context menu action handling
    IIndexProvider IBindable.GetIndexProvider(int index)
    {
        // Only SelectProgram gets a picker, and its provider captures the host's instance once at
        // creation.
        if (index == (int)BindingCommand.SelectProgram)
        {
            return new ProgramSelectorSource(GetTarget());
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// These values are the binding ids used in notifications and binding points, and they must
    /// stay below 1000, where the level ids begin.
    /// </summary>
    private enum BindingCommand
    {
        Suspend = 0,
        Bypass = 1,
        Mute = 2,
        ExclusiveMute = 3,
        Solo = 4,
        ProgramPosition = 5,
        ProgramIndex = 6,
        MetadataText = 7,
        SelectProgram = 8,
        NextProgram = 9,
        PreviousProgram = 10,
        Gain = 11,
        Mix = 12,
        Pan = 13,
        Balance = 14,
        ParameterEditor = 15,
        GuiEditor = 16,
        MorphPosition = 17,
        RandomizeAmount = 18,
        ConstrainRandomization = 19,
        Randomize = 20,
        IsRunning = 21,
        IsSuspended = 22,
        IsStopped = 23,
        RunState = 24,
        Name = 25,
        UserNotes = 26,
        Color = 27,
    }

    private sealed class ProgramSelectorSource : IndexProviderBase, IIndexProvider
    {
        /// <summary>
        /// Captured in the constructor, and null when the host or its instance was missing.
        /// </summary>
        NativeSession _session;

        public ProgramSelectorSource(PluginHost plugin)
        {
            _session = plugin == null ? null : plugin.GetPluginInstance();
        }

        string IndexProviderBase.GroupTitle()
        {
            return Localizer.Localize(StringTable2.Get(-1952141806));
        }

        IEnumerable<int> IndexProviderBase.GetIndices()
        {
            // Without an instance the picker offers 128 fixed indices, 0 to 127.
            if (_session == null)
                return Enumerable.Range(0, 128);
            return Enumerable.Range(0, _session.GetLatency());
        }

        string IIndexProvider.FormatIndexLabel(int choice)
        {
            // Indices are shown one-based, so choice 0 is labelled 1.
            return string.Format(StringTable2.Get(-1952159161), choice + 1);
        }

        string IndexProviderBase.GetItemLabel(int choice)
        {
            if (_session != null)
            {
                return string.Format(StringTable2.Get(-1952078601), choice + 1, _session.GetLabel(choice));
            }
            else
            {
                return string.Format(StringTable2.Get(-1952079893), choice + 1);
            }
        }

        int IIndexProvider.ParseIndex(string text)
        {
            // Accepts one-based text from 1 to 128 whatever the instance's entry count, and
            // returns it zero-based, so "5" gives 4. Anything else, non-numbers included, throws a
            // FormatException with a localized message.
            if (int.TryParse(text, out int i) && i >= 1 && i <= 128)
            {
                return i - 1;
            }
            else
            {
                throw new FormatException(Localizer.Localize(StringTable2.Get(-1952057625)));
            }
        }
    }
    #endregion
}
