/*
 * Exposes a rack host, supplied by the subclass through GetSource, as a set of numbered binding
 * points. Incoming values are applied to the host or its loaded rack, current values are read
 * back, and changes are announced through a SubscriptionTable by point id. While the table has
 * subscribers, the object observes the host controller's engine state and hooks the current host's
 * content-changed event. Every such event reruns OnPropChanged, which compares fresh readings with
 * the cached last* fields and notifies only the ids whose values moved. Detach stops subscriber
 * changes from touching the controller registration.
 */
using System;
using System.Collections.Generic;
using Cantabile;

internal abstract class DeviceBindingBridge : IBindingTarget, BindingSource, IValueProvider, IBindingRangeProvider, IEngineStateListener
{
    /// <summary>
    /// These numeric ids are shared by ListBindingPoints, the get and set methods and the Notify
    /// calls in OnPropChanged, which pass the raw numbers.
    /// </summary>
    enum PointId
    {
        Running = 0,
        Muted = 1,
        Exclusive = 2,
        SoloControl = 3,
        StatePosition = 4,
        ProgramNumber = 5,
        StateIndex = 6,
        NextState = 7,
        PreviousState = 8,
        Gain = 9,
        IsRunning = 10,
        IsSuspended = 11,
        RunModeValue = 12,
        Name = 13,
        UserNotes = 14,
        RackState = 15,
        Reset = 16,
        Color = 17,
    }

    protected abstract RackHost2 GetSource();
    /// <summary>
    /// The host whose content-changed event is currently hooked; it is null when none is hooked.
    /// </summary>
    RackHost2 prop = null;
    /// <summary>
    /// Cached readings from the last OnPropChanged, compared against fresh ones to decide which ids
    /// to notify. The nullable flags start null, so the first pass always notifies ids 1 and 3. A
    /// first reading equal to a start value, such as a color of Auto, raises nothing.
    /// </summary>
    RunMode lastRunMode = (RunMode)(-1000);
    bool? lastMuted = null;
    bool? lastSoloControlEnabled = null;
    float lastGain = -1000;
    string lastRackState = null;
    string lastName = null;
    string lastUserNotes = null;
    int lastStateCount = -1000;
    int lastStateIndex = -1000;
    int lastProgramNumber = -1000;
    BasicColor lastColor = BasicColor.Auto;
    /// <summary>
    /// Set by Detach; after that, subscriber changes no longer add or remove this object as a
    /// controller observer.
    /// </summary>
    bool suppressRefreshEvents = false;
    /// <summary>
    /// Carries the per-id notifications. Its StateChanged callback, set in the constructor, decides
    /// observer registration from HasSubscribers.
    /// </summary>
    SubscriptionTable updateDebouncer = new SubscriptionTable();

    protected abstract IBindingSource GetDescriptor();
    protected abstract string GetDisplayName();

    public DeviceBindingBridge()
    {
        // Whenever the table reports subscribers, register for engine-state changes and hook the
        // current host, whose OnPropChanged pass primes the caches. Otherwise, stop observing the
        // controller.
        updateDebouncer.StateChanged = () =>
        {
            if (suppressRefreshEvents)
                return;

            if (updateDebouncer.HasSubscribers())
            {
                HostController.GetInstance().AddObserver(this);
                SetSource(GetSource());
            }
            else
            {
                HostController.GetInstance().RemoveObserver(this);
            }
        };
    }

    void IEngineStateListener.OnEngineStateChanged()
    {
        // Re-reads GetSource after an engine change; SetSource does nothing if the host is
        // unchanged.
        SetSource(GetSource());
    }

    protected void SetSource(RackHost2 a)
    {
        // Returning here skips OnPropChanged, so an unchanged host triggers no refresh.
        if (prop == a)
            return;

        DetachSource();

        if (a != null)
        {
            prop = a;
            prop.AddContentChanged(this.OnPropChanged);
        }

        // Runs even when a is null, so the caches fall to their no-host values (unloaded, 0, empty
        // text) and listeners hear of each change.
        OnPropChanged();
    }

    protected void DetachSource()
    {
        if (prop != null)
        {
            prop.RemoveContentChanged(this.OnPropChanged);
            prop = null;
        }
    }

    protected void Detach()
    {
        // The flag is raised before re-syncing with GetSource. A null source therefore unhooks the
        // old host, while later subscriber changes leave the observer registration alone.
        suppressRefreshEvents = true;
        SetSource(GetSource());
    }

    void OnPropChanged()
    {
        var state = GetSource();
        // No host counts as Unloaded, so losing the host can still raise the run-mode ids.
        var newRunMode = state != null ? state.GetRunMode() : RunMode.Unloaded;

        if (newRunMode != lastRunMode)
        {
            var oldRunMode = lastRunMode;
            lastRunMode = newRunMode;

            // Ids 10 and 11 are flags that change only when Running or Suspended is entered or
            // left, while 12 carries the mode itself. Running to Suspended notifies 10, 11 and 12,
            // but a move between two other modes notifies only 12.
            if (newRunMode == RunMode.Running || oldRunMode == RunMode.Running)
                updateDebouncer.Notify(10);

            if (newRunMode == RunMode.Suspended || oldRunMode == RunMode.Suspended)
                updateDebouncer.Notify(11);

            updateDebouncer.Notify(12);
        }

        // Point 1 (Muted) follows the host's solo-enabled flag.
        var muted = state != null ? state.GetSoloEnabled() : false;
        if (lastMuted == null || lastMuted.Value != muted)
        {
            lastMuted = muted;
            updateDebouncer.Notify(1);
        }

        var soloControlEnabled = state != null ? state.GetSoloControlEnabled() : false;
        if (lastSoloControlEnabled == null || lastSoloControlEnabled.Value != soloControlEnabled)
        {
            lastSoloControlEnabled = soloControlEnabled;
            updateDebouncer.Notify(3);
        }

        float gain = state != null ? state.Gain : 0;
        if (lastGain != gain)
        {
            lastGain = gain;
            updateDebouncer.Notify(9);
        }

        // Without a rack, the count is 0 and the index is -1.
        var stateCount = state == null || state.GetLoadedRack() == null ? 0 : state.GetLoadedRack().GetStates().Count;
        var stateIndex = state == null || state.GetLoadedRack() == null ? -1 : state.GetLoadedRack().GetStates().IndexOf(state.GetLoadedRack().GetCurrentState());
        bool indexChanged = stateIndex != lastStateIndex;
        bool countChanged = stateCount != lastStateCount;
        lastStateIndex = stateIndex;
        lastStateCount = stateCount;

        // Position (4) depends on both index and count. With 3 states at index 2, adding a fourth
        // keeps the index, so only 4 is notified.
        if (indexChanged)
            updateDebouncer.Notify(6);

        if (indexChanged || countChanged)
            updateDebouncer.Notify(4);

        // The program number is 0 when there is no rack or no current state.
        var programNumber = state == null || state.GetLoadedRack() == null ? 0 : ((state.GetLoadedRack().GetCurrentState() == null) ? 0 : state.GetLoadedRack().GetCurrentState().GetBankedProgramNumber());
        if (programNumber != lastProgramNumber)
        {
            lastProgramNumber = programNumber;
            updateDebouncer.Notify(5);
        }

        var rackState = state != null ? state.RackState : string.Empty;
        if (rackState != lastRackState)
        {
            lastRackState = rackState;
            updateDebouncer.Notify(15);
        }

        var name = state != null ? state.ReadName() : string.Empty;
        if (name != lastName)
        {
            lastName = name;
            updateDebouncer.Notify(13);
        }

        var userNotes = state != null ? state.GetUserNotes() : string.Empty;
        if (userNotes != lastUserNotes)
        {
            lastUserNotes = userNotes;
            updateDebouncer.Notify(14);
        }

        var color = state != null ? state.Color : default(BasicColor);
        if (color != lastColor)
        {
            lastColor = color;
            updateDebouncer.Notify(17);
        }
    }

    IBindingSource BindingSource.GetResolvedFrom()
    {
        return GetDescriptor();
    }

    string BindingSource.GetBindingDisplayName()
    {
        return GetDisplayName();
    }

    /// <summary>
    /// Returns the same table that OnPropChanged notifies, so listeners for per-id changes use it.
    /// </summary>
    public SubscriptionTable Notifier()
    {
        return updateDebouncer;
    }

    string BindingSource.GetPickerDescription(bool a)
    {
        return Localizer.Localize(StringTable2.Lookup(-1952079013));
    }

    /// <summary>
    /// The extended block lists settable points, and the meters block re-lists 4, 5 and 6 with
    /// different display text, so with both flags these ids come back twice. Ids 9, 10, 11, 12, 1,
    /// 3 and 17 appear regardless of the flags.
    /// </summary>
    IEnumerable<BindingPoint> BindingSource.ListBindingPoints(bool includeMeters, bool includeExtended)
    {
        if (includeExtended)
        {
            yield return new BindingPoint(0, StringTable2.Lookup(-1952157608), Localizer.Localize(StringTable2.Lookup(-1952157618)), BindingPointKind.Switch, BindingPointParameterKind.None);
            yield return new BindingPoint(7, StringTable2.Lookup(-1952157578), Localizer.Localize(StringTable2.Lookup(-1952157594)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(8, StringTable2.Lookup(-1952157679), Localizer.Localize(StringTable2.Lookup(-1952157635)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(4, StringTable2.Lookup(-1952157656), Localizer.Localize(StringTable2.Lookup(-1952157488)), BindingPointKind.Float, BindingPointParameterKind.None);
            yield return new BindingPoint(5, StringTable2.Lookup(-1952157446), Localizer.Localize(StringTable2.Lookup(-1952157537)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(6, StringTable2.Lookup(-1952157507), Localizer.Localize(StringTable2.Lookup(-1952157532)), BindingPointKind.Index, BindingPointParameterKind.None);
        }

        if (includeMeters)
        {
            yield return new BindingPoint(4, StringTable2.Lookup(-1952157656), Localizer.Localize(StringTable2.Lookup(-1952055766)), BindingPointKind.Float, BindingPointParameterKind.None);
            yield return new BindingPoint(5, StringTable2.Lookup(-1952157446), Localizer.Localize(StringTable2.Lookup(-1952055565)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(6, StringTable2.Lookup(-1952157507), Localizer.Localize(StringTable2.Lookup(-1952055777)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(15, StringTable2.Lookup(-1952055658), Localizer.Localize(StringTable2.Lookup(-1952055618)), BindingPointKind.Object, BindingPointParameterKind.None);
        }

        yield return new BindingPoint(9, StringTable2.Lookup(-1952163311), Localizer.Localize(StringTable2.Lookup(-1952132733)), BindingPointKind.GainLevel, BindingPointParameterKind.None);
        yield return new BindingPoint(10, StringTable2.Lookup(-1952160296), StringTable2.Lookup(-1952160312), BindingPointKind.Switch, BindingPointParameterKind.None);
        yield return new BindingPoint(11, StringTable2.Lookup(-1952160261), StringTable2.Lookup(-1952160283), BindingPointKind.Switch, BindingPointParameterKind.None);
        yield return new BindingPoint(12, StringTable2.Lookup(-1952160333), StringTable2.Lookup(-1952160351), BindingPointKind.Integer, BindingPointParameterKind.None);
        yield return new BindingPoint(1, StringTable2.Lookup(-1952162453), Localizer.Localize(StringTable2.Lookup(-1952119031)), BindingPointKind.Switch, BindingPointParameterKind.None);

        if (includeExtended)
            yield return new BindingPoint(2, StringTable2.Lookup(-1952160973), Localizer.Localize(StringTable2.Lookup(-1952160801)), BindingPointKind.Switch, BindingPointParameterKind.None);

        yield return new BindingPoint(3, StringTable2.Lookup(-1952160822), Localizer.Localize(StringTable2.Lookup(-1952131928)), BindingPointKind.Switch, BindingPointParameterKind.None);

        if (includeMeters)
        {
            yield return new BindingPoint(13, StringTable2.Lookup(-1952057854), Localizer.Localize(StringTable2.Lookup(-1952057801)), BindingPointKind.Object, BindingPointParameterKind.None);
            yield return new BindingPoint(14, StringTable2.Lookup(-1952103609), Localizer.Localize(StringTable2.Lookup(-1952083670)), BindingPointKind.Object, BindingPointParameterKind.None);
        }

        if (includeExtended)
            yield return new BindingPoint(16, StringTable2.Lookup(-1952157368), Localizer.Localize(StringTable2.Lookup(-1952157317)), BindingPointKind.Command, BindingPointParameterKind.None);

        yield return new BindingPoint(17, StringTable2.Lookup(-1952163479), StringTable2.Lookup(-1952088030), BindingPointKind.Integer, BindingPointParameterKind.None);
    }

    void IBindingTarget.SetBindingValue(int id, float value, uint mask, int sender)
    {
        // Without a host every id is ignored. The rack is fetched once up front and may be null,
        // which only the state cases check.
        var host = GetSource();
        if (host == null)
            return;

        var rack = host.GetLoadedRack();

        switch ((PointId)id)
        {
            case PointId.Running:
                // IsAboveHalf turns the incoming value into on or off; off suspends the host
                // rather than unloading it.
                host.ChangeRunMode(ParameterBinding.IsAboveHalf(value) ? RunMode.Running : RunMode.Suspended);
                return;

            case PointId.Muted:
                host.SetSoloEnabled(ParameterBinding.IsAboveHalf(value));
                return;

            case PointId.Exclusive:
                // Exclusive goes through GetHost() with this host passed along, not through the
                // host itself.
                host.GetHost().SetExclusiveEnabled(host, ParameterBinding.IsAboveHalf(value));
                return;

            case PointId.SoloControl:
                host.SetSoloControlEnabled(ParameterBinding.IsAboveHalf(value));
                return;

            case PointId.StatePosition:
            {
                if (rack == null || rack.GetStates().Count < 1)
                    return;
                // Scales 0..1 across the states and adds 0.49, so exact halves round down. With 5
                // states, 0.5 gives 2.49 to 2, 0.625 gives 2.99 to 2, and 0.63 gives 3.01 to 3.
                int index = (int)((rack.GetStates().Count - 1) * value + 0.49);
                rack.ActivateState(rack.GetStates()[index], false, true);
                return;
            }

            case PointId.StateIndex:
            {
                if (rack == null || rack.GetStates().Count < 1)
                    return;
                // The cast truncates, so 2.9 selects state 2; indexes outside the list are
                // ignored.
                int index = (int)value;
                if (index < 0 || index >= rack.GetStates().Count)
                    return;
                rack.ActivateState(rack.GetStates()[index], false, true);
                return;
            }

            case PointId.ProgramNumber:
            {
                if (rack == null || rack.GetStates().Count < 1)
                    return;
                // The incoming number is looked up as a state id, not used as a position; if
                // nothing matches, the value is ignored.
                var scene = rack.FindStateById((int)value);
                if (scene == null)
                    return;
                rack.ActivateState(scene, false, true);
                return;
            }

            case PointId.NextState:
                if (rack == null)
                    return;
                // Steps one state, wrapping at the ends only if the controller's
                // WrapAtEndOfRackStates setting allows it.
                rack.MoveState(1, false, HostController.GetInstance().WrapAtEndOfRackStates, true);
                return;

            case PointId.PreviousState:
                if (rack == null)
                    return;
                rack.MoveState(-1, false, HostController.GetInstance().WrapAtEndOfRackStates, true);
                return;

            case PointId.Gain:
                host.Gain = value;
                return;

            case PointId.Reset:
                host.ResetRack();
                return;

            case PointId.Color:
                // Only 0 to 15 are accepted, matching GetBindingRange; 3.7 truncates to color 3.
                if (value >= 0f && value <= 15f)
                    host.Color = (BasicColor)(int)value;
                return;

            // Read-only ids such as IsRunning, Name or RackState land here and are ignored.
            default:
                return;
        }
    }

    float IBindingTarget.GetBindingValue(int id)
    {
        var host = GetSource();
        if (host == null)
            return 0f;

        var rack = host.GetLoadedRack();
        // No rack means 0 for every id, including those read from the host alone, such as Gain,
        // Color and the run-mode flags.
        if (rack == null)
            return 0f;

        switch ((PointId)id)
        {
            case PointId.Gain:
                return host.Gain;

            case PointId.Muted:
            // Muted and Exclusive both read the host's solo-enabled flag.
            case PointId.Exclusive:
                return host.GetSoloEnabled() ? 1 : 0;

            case PointId.SoloControl:
                return host.GetSoloControlEnabled() ? 1 : 0;

            case PointId.ProgramNumber:
                if (rack.GetCurrentState() == null)
                    return 0f;
                return rack.GetCurrentState().GetBankedProgramNumber();

            case PointId.StateIndex:
                return rack.GetStates().IndexOf(rack.GetCurrentState());

            case PointId.StatePosition:
                return ParameterBinding.NormalizeValue(rack.GetStates().IndexOf(rack.GetCurrentState()), rack.GetStates().Count);

            case PointId.Running:
            case PointId.IsRunning:
                return host.GetRunMode() == RunMode.Running ? 1 : 0;

            case PointId.IsSuspended:
                return host.GetRunMode() == RunMode.Suspended ? 1 : 0;

            case PointId.RunModeValue:
                // RunModeValue reports the enum's integer value, and GetBindingRange gives it 0 to
                // 2.
                return (int)host.GetRunMode();

            case PointId.Color:
                return (int)host.Color;

            default:
                // Command and text ids, such as NextState, Reset and Name, throw here.
                throw new NotImplementedException(StringTable2.Lookup(-1952157344));
        }
    }

    object IValueProvider.GetObjectValue(int id)
    {
        var host = GetSource();
        // Without a host every id, even an unsupported one, yields an empty string rather than
        // throwing.
        if (host == null)
            return string.Empty;

        switch ((PointId)id)
        {
            case PointId.Name:
                return host.ReadName();

            case PointId.UserNotes:
                return host.GetUserNotes();

            case PointId.RackState:
                return host.RackState;

            default:
                throw new NotImplementedException(StringTable2.Lookup(-1952159215));
        }
    }

    FloatRange IBindingTarget.GetBindingRange(int id)
    {
        // Only position, run mode and color have ranges here; all other ids throw.
        switch ((PointId)id)
        {
            case PointId.StatePosition:
                return new FloatRange(0f, 1f);

            case PointId.RunModeValue:
                return new FloatRange(0f, 2f);

            case PointId.Color:
                return new FloatRange(0f, 15f);

            default:
                throw new NotImplementedException(StringTable2.Lookup(-1952157379));
        }
    }
}
