/*
 * Exposes the current scene of a rack document as a set of bindable points: other code reads
 * values, sets values to switch scenes, and subscribes to change notifications. AttachSource moves
 * the document event subscriptions from an old document to a new one. Every document event funnels
 * into RefreshState, which recomputes the program, index, position and name of the current scene
 * and raises one notification for each changed value through the shared SubscriptionTable.
 * SetBindingValue, GetBindingValue and GetObjectValue read CurrentSource afresh on each call; the
 * cached fields exist only for change detection. Two nested index providers, created lazily,
 * supply pickable indices for the select-by-index and select-by-program points.
 */
using System;
using System.Collections.Generic;
using Cantabile;

internal abstract partial class ControllerBase : IBindingSource, IBindingTarget, BindingSource, IValueProvider, IBindable, IBindingRangeProvider
{
    /// <summary>
    /// Last name reported by RefreshState. It is null after a reset, so that even an empty name
    /// counts as a change.
    /// </summary>
    private string currentName;
    /// <summary>
    /// Document whose scenes this controller works on. It may return null, and the members below
    /// treat null as having no scenes.
    /// </summary>
    protected abstract RackDocument CurrentSource();
    [System.Runtime.CompilerServices.SpecialName]
    public abstract string PrimaryText();
    [System.Runtime.CompilerServices.SpecialName]
    public abstract string SecondaryText();
    /// <summary>
    /// The -2 defaults for the three cached numbers differ from the -1 that RefreshState computes
    /// when there is no current scene. As a result, the first refresh after construction or a reset
    /// reports every value.
    /// </summary>
    private int currentProgram = -2;
    private int currentIndex = -2;
    private float currentPosition = -2F;
    /// <summary>
    /// Created on first request by GetIndexProvider and reused after that.
    /// </summary>
    private OneBasedIndexSource oneBasedIndexSource;
    private ItemIndexSource itemIndexSource;
    /// <summary>
    /// Receives the change notifications raised by RefreshState. It is handed out by Notifier so
    /// that listeners can subscribe.
    /// </summary>
    private SubscriptionTable notifier = new SubscriptionTable();

    /// <summary>
    /// Callers pass both documents so that the six handlers leave the old one before they join the
    /// new one. Either may be null, for example on the first attach or on a detach.
    /// </summary>
    protected void AttachSource(RackDocument newSource, RackDocument oldSource)
    {
        if (oldSource != null)
        {
            // Each handler is wrapped in a new delegate. .NET delegates over the same method and
            // target compare equal, which is what lets an unsubscribe match the one added earlier.
            oldSource.UnsubscribeCurrentStateChanged(new Action<Scene>(this.OnCurrentStateChanged));
            oldSource.UnsubscribeContentsChanged(new Action(this.RefreshState));
            oldSource.UnsubscribeStateAdded(new Action<int, Scene>(this.OnStateListChanged));
            oldSource.UnsubscribeStateRemoved(new Action<int, Scene>(this.OnStateListChanged));
            oldSource.UnsubscribeStateChanged(new Action<int, Scene>(this.OnStateListChanged));
            oldSource.UnsubscribeStateMoved(new Action<int, int>(this.OnStateMoved));
        }

        if (newSource != null)
        {
            newSource.SubscribeCurrentStateChanged(new Action<Scene>(this.OnCurrentStateChanged));
            newSource.SubscribeContentsChanged(new Action(this.RefreshState));
            newSource.SubscribeStateAdded(new Action<int, Scene>(this.OnStateListChanged));
            newSource.SubscribeStateRemoved(new Action<int, Scene>(this.OnStateListChanged));
            newSource.SubscribeStateChanged(new Action<int, Scene>(this.OnStateListChanged));
            newSource.SubscribeStateMoved(new Action<int, int>(this.OnStateMoved));
        }

        // Resetting to the sentinels without refreshing means the next RefreshState raises all
        // four notifications.
        this.ResetCachedState();
    }

    /// <summary>
    /// The three handlers ignore their arguments and rebuild all the state, so any change in the
    /// list or the selection goes through one code path.
    /// </summary>
    private void OnCurrentStateChanged(Scene state)
    {
        this.RefreshState();
    }

    private void OnStateListChanged(int index, Scene state)
    {
        this.RefreshState();
    }

    private void OnStateMoved(int from, int to)
    {
        this.RefreshState();
    }

    private void ResetCachedState()
    {
        this.currentProgram = -2;
        this.currentIndex = -2;
        this.currentPosition = -2F;
        this.currentName = null;
    }

    /// <summary>
    /// Computes the four values from the document, then compares each one to its cache. With no
    /// document or no current scene, the values are -1, -1, -1 and empty.
    /// </summary>
    protected void RefreshState()
    {
        var program = -1;
        var index = -1;
        var position = -1F;
        var name = string.Empty;
        var source = this.CurrentSource();
        if (source != null)
        {
            var state = source.GetCurrentState();
            if (state != null)
            {
                program = state.GetBankedProgramNumber();
                index = source.GetStates().IndexOf(state);
                // Position is the index normalized against the scene count by
                // ParameterBinding.NormalizeValue, the same helper GetBindingValue uses for its
                // position points.
                position = ParameterBinding.NormalizeValue(index, source.GetStates().Count);
                name = state.GetName();
            }
        }

        // Each cache field is written before its Notify, so a refresh started from inside a
        // listener sees the new value and does not send the notification again.
        if (program != this.currentProgram)
        {
            this.currentProgram = program;
            this.notifier.Notify(22);
        }

        if (index != this.currentIndex)
        {
            this.currentIndex = index;
            this.notifier.Notify(20);
        }

        if (position != this.currentPosition)
        {
            this.currentPosition = position;
            this.notifier.Notify(21);
        }

        if (name != this.currentName)
        {
            this.currentName = name;
            this.notifier.Notify(23);
        }
    }

    string IBindingSource.GetStoredName()
    {
        return this.PrimaryText();
    }

    string IBindingSource.GetBindingDisplayName()
    {
        return this.SecondaryText();
    }

    IEnumerable<string> IBindingSource.GetBindingAliases()
    {
        yield break;
    }

    bool IBindingSource.__n7b1c92a38126d36a3ff79155()
    {
        return AppInfo.HasEdition(FeatureFlag.StateBindings);
    }

    bool IBindingSource.CanBindAsTarget()
    {
        return true;
    }

    /// <summary>
    /// There are no index levels: the point set is flat, so ResolveBindingPoints ignores its
    /// indices and returns this controller.
    /// </summary>
    int IBindingSource.GetIndexLevelCount()
    {
        return 0;
    }

    string IBindingSource.GetIndexLevelName(int index)
    {
        throw new NotImplementedException();
    }

    IEnumerable<int> IBindingSource.GetIndexLevelValues(int index)
    {
        throw new NotImplementedException();
    }

    string IBindingSource.GetIndexValueText(int index, int value)
    {
        throw new NotImplementedException();
    }

    BindingSource IBindingSource.ResolveBindingPoints(int[] indices)
    {
        return this;
    }

    string BindingSource.GetBindingDisplayName() => this.SecondaryText();

    [System.Runtime.CompilerServices.SpecialName]
    public IBindingSource GetResolvedFrom()
    {
        return this;
    }

    /// <summary>
    /// The active flag only chooses between two localized descriptions.
    /// </summary>
    public string GetPickerDescription(bool active)
    {
        if (active)
        {
            return Localizer.Localize(StringTable2.Get(-1952057523));
        }

        return Localizer.Localize(StringTable2.Get(-1952059558));
    }

    /// <summary>
    /// Advanced points are ids 0 to 19, and disabled points are ids 20 to 25. Each flag adds its
    /// group independently, so with both false the sequence is empty.
    /// </summary>
    public IEnumerable<BindingPoint> ListBindingPoints(bool includeDisabled, bool includeAdvanced)
    {
        if (includeAdvanced)
        {
            yield return new BindingPoint(6, StringTable2.Get(-1952057896), Localizer.Localize(StringTable2.Get(-1952057864)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(7, StringTable2.Get(-1952057962), Localizer.Localize(StringTable2.Get(-1952057930)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(16, StringTable2.Get(-1952056756), Localizer.Localize(StringTable2.Get(-1952056718)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(17, StringTable2.Get(-1952056818), Localizer.Localize(StringTable2.Get(-1952056788)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(8, StringTable2.Get(-1952056632), Localizer.Localize(StringTable2.Get(-1952056591)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(9, StringTable2.Get(-1952056678), Localizer.Localize(StringTable2.Get(-1952056701)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(10, StringTable2.Get(-1952056668), Localizer.Localize(StringTable2.Get(-1952056503)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(11, StringTable2.Get(-1952056466), Localizer.Localize(StringTable2.Get(-1952056557)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(12, StringTable2.Get(-1952056528), Localizer.Localize(StringTable2.Get(-1952056360)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(13, StringTable2.Get(-1952056324), Localizer.Localize(StringTable2.Get(-1952056348)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(14, StringTable2.Get(-1952056440), Localizer.Localize(StringTable2.Get(-1952056399)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(15, StringTable2.Get(-1952057254), Localizer.Localize(StringTable2.Get(-1952057277)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(18, StringTable2.Get(-1952057244), StringTable2.Get(-1952057322), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(19, StringTable2.Get(-1952057341), StringTable2.Get(-1952057294), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(0, StringTable2.Get(-1952057124), Localizer.Localize(StringTable2.Get(-1952057091)), BindingPointKind.Command, BindingPointParameterKind.Popup);
            yield return new BindingPoint(1, StringTable2.Get(-1952057189), Localizer.Localize(StringTable2.Get(-1952057160)), BindingPointKind.Command, BindingPointParameterKind.Popup);
            yield return new BindingPoint(2, StringTable2.Get(-1952057002), Localizer.Localize(StringTable2.Get(-1952056978)), BindingPointKind.Command, BindingPointParameterKind.Popup);
            yield return new BindingPoint(3, StringTable2.Get(-1952057082), Localizer.Localize(StringTable2.Get(-1952056866)), BindingPointKind.Command, BindingPointParameterKind.Popup);
            yield return new BindingPoint(4, StringTable2.Get(-1952056842), Localizer.Localize(StringTable2.Get(-1952056939)), BindingPointKind.Float, BindingPointParameterKind.None);
            yield return new BindingPoint(5, StringTable2.Get(-1952056905), Localizer.Localize(StringTable2.Get(-1952055718)), BindingPointKind.Float, BindingPointParameterKind.None);
        }

        // Ids 20 to 23 here are the same numbers RefreshState passes to Notify when index,
        // position, program or name change.
        if (includeDisabled)
        {
            yield return new BindingPoint(24, StringTable2.Get(-1952059704), Localizer.Localize(StringTable2.Get(-1952059654)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(25, StringTable2.Get(-1952059672), Localizer.Localize(StringTable2.Get(-1952059756)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(20, StringTable2.Get(-1952055692), Localizer.Localize(StringTable2.Get(-1952055777)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(21, StringTable2.Get(-1952055808), Localizer.Localize(StringTable2.Get(-1952055766)), BindingPointKind.Float, BindingPointParameterKind.None);
            yield return new BindingPoint(22, StringTable2.Get(-1952055602), Localizer.Localize(StringTable2.Get(-1952055565)), BindingPointKind.BankedProgramNumber, BindingPointParameterKind.None);
            yield return new BindingPoint(23, StringTable2.Get(-1952055658), Localizer.Localize(StringTable2.Get(-1952055618)), BindingPointKind.Object, BindingPointParameterKind.None);
        }
    }

    public IEnumerable<string> EnumerateNames()
    {
        yield break;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public SubscriptionTable Notifier()
    {
        return this.notifier;
    }

    /// <summary>
    /// The call is ignored when there is no document. RemoveCurrent and RefreshCurrent are matched
    /// on the exact id; every other id is first split into a parity flag and an even base.
    /// </summary>
    public void SetBindingValue(int id, float value, uint flags, int index)
    {
        var source = this.CurrentSource();
        if (source == null)
        {
            return;
        }

        var bindingId = (BindingId)id;
        switch (bindingId)
        {
            case BindingId.RemoveCurrent:
                if (source.GetCurrentState() != null)
                {
                    source.GetCurrentState().Remove();
                }

                return;
            case BindingId.RefreshCurrent:
                source.RefreshCurrentState();
                return;
            default:
                // An even id gives true and an odd id gives false for the second argument of
                // ActivateState and MoveState. Clearing the low bit then maps both to one case;
                // for example, ids 6 and 7 both become 6, with flags true and false.
                var flag = (id & 1) == 0;
                id = id / 2 * 2;
                bindingId = (BindingId)id;
                switch (bindingId)
                {
                    case BindingId.SelectByIndex:
                    case BindingId.SelectByIndexAlt:
                        // Here index is a zero-based position. Values outside the list fall
                        // through and change nothing.
                        if (index >= 0 && index < source.GetStates().Count)
                        {
                            source.ActivateState(source.GetStates()[index], flag, false);
                            return;
                        }

                        break;
                    case BindingId.SelectByProgram:
                    case BindingId.SelectByProgramAlt:
                        {
                            // Here index goes to FindStateById, which matches ItemIndexSource
                            // offering banked program numbers as the indices for this point.
                            var state = source.FindStateById(index);
                            if (state != null)
                            {
                                source.ActivateState(state, flag, false);
                                return;
                            }

                            break;
                        }
                    case BindingId.SelectByPosition:
                    case BindingId.SelectByPositionAlt:
                        {
                            // Rounds the value onto the list. With 5 scenes, 0.6 gives
                            // 4*0.6+0.49=2.89, so position 2, and 0.63 gives 3.01, so position 3.
                            // With no scenes, a value of 0 gives 0, which fails the bounds check.
                            var position = (int)((source.GetStates().Count - 1) * value + 0.49F);
                            if (position >= 0 && position < source.GetStates().Count)
                            {
                                source.ActivateState(source.GetStates()[position], flag, false);
                                return;
                            }

                            break;
                        }
                    case BindingId.SelectByProgramValue:
                    case BindingId.SelectByProgramValueAlt:
                        {
                            // The float is truncated toward zero before the lookup, so 12.9 looks
                            // up 12.
                            var state = source.FindStateById((int)value);
                            if (state != null)
                            {
                                source.ActivateState(state, flag, false);
                                return;
                            }

                            break;
                        }
                    case BindingId.SelectByIndexValue:
                    case BindingId.SelectByIndexValueAlt:
                        {
                            var stateIndex = (int)value;
                            if (stateIndex >= 0 && stateIndex < source.GetStates().Count)
                            {
                                source.ActivateState(source.GetStates()[stateIndex], flag, false);
                                return;
                            }

                            break;
                        }
                    case BindingId.SelectNext:
                    case BindingId.SelectNextAlt:
                        // The document decides through ShouldWrapStates whether moving past either
                        // end wraps around.
                        source.MoveState(1, flag, source.ShouldWrapStates(), false);
                        return;
                    case BindingId.SelectPrevious:
                    case BindingId.SelectPreviousAlt:
                        source.MoveState(-1, flag, source.ShouldWrapStates(), false);
                        return;
                    case BindingId.SelectFirst:
                    case BindingId.SelectFirstAlt:
                        source.ActivateFirstState(flag, false);
                        return;
                    case BindingId.SelectLast:
                    case BindingId.SelectLastAlt:
                        source.ActivateLastState(flag, false);
                        break;
                }

                // Ids matched by no case, and lookups that fail, end here with no change.
                return;
        }
    }

    /// <summary>
    /// Reads live from the document, not from the caches. The select-by points report the last or
    /// current scene, while the Current points report only the current one. With no document, even
    /// unknown ids return 0 instead of throwing.
    /// </summary>
    public float GetBindingValue(int id)
    {
        var source = this.CurrentSource();
        if (source == null)
        {
            return 0F;
        }

        switch ((BindingId)id)
        {
            case BindingId.SelectByPosition:
            case BindingId.SelectByPositionAlt:
                return ParameterBinding.NormalizeValue(source.GetStates().IndexOf(source.GetLastOrCurrentState()), source.GetStates().Count);
            case BindingId.SelectByProgramValue:
            case BindingId.SelectByProgramValueAlt:
                {
                    var state = source.GetLastOrCurrentState();
                    if (state == null)
                    {
                        return -1F;
                    }

                    return state.GetBankedProgramNumber();
                }
            case BindingId.SelectByIndexValue:
            case BindingId.SelectByIndexValueAlt:
                {
                    var state = source.GetLastOrCurrentState();
                    return source.GetStates().IndexOf(state);
                }
            case BindingId.CurrentIndex:
                {
                    var state = source.GetCurrentState();
                    return source.GetStates().IndexOf(state);
                }
            case BindingId.CurrentPosition:
                return ParameterBinding.NormalizeValue(source.GetStates().IndexOf(source.GetCurrentState()), source.GetStates().Count);
            case BindingId.CurrentProgram:
                {
                    var state = source.GetCurrentState();
                    if (state == null)
                    {
                        // With no current scene this point reports 127, whereas the
                        // SelectByProgramValue case reports -1.
                        return 127F;
                    }

                    return state.GetBankedProgramNumber();
                }
            default:
                throw new NotImplementedException(StringTable2.Get(-1952055449));
        }
    }

    /// <summary>
    /// Only CurrentName is supported. Without a document, the result is an empty string for any id,
    /// because that check comes before the id is examined.
    /// </summary>
    public object GetObjectValue(int id)
    {
        var source = this.CurrentSource();
        if (source == null)
        {
            return string.Empty;
        }

        var bindingId = (BindingId)id;
        if (bindingId == BindingId.CurrentName)
        {
            if (source.GetLastOrCurrentState() != null)
            {
                return source.GetLastOrCurrentState().GetName();
            }

            return string.Empty;
        }

        throw new NotImplementedException(StringTable2.Get(-1952061835));
    }

    /// <summary>
    /// Only the position points have a range, 0 to 1; every other id throws.
    /// </summary>
    public FloatRange GetBindingRange(int id)
    {
        switch ((BindingId)id)
        {
            case BindingId.SelectByPosition:
            case BindingId.SelectByPositionAlt:
            case BindingId.CurrentPosition:
                return new FloatRange(0f, 1f);
            default:
                throw new NotImplementedException(StringTable2.Get(-1952055545));
        }
    }

    /// <summary>
    /// Returns the same provider instance on repeated calls for a point. Ids without an index
    /// picker get null.
    /// </summary>
    public IIndexProvider GetIndexProvider(int id)
    {
        switch ((BindingId)id)
        {
            case BindingId.SelectByIndex:
            case BindingId.SelectByIndexAlt:
                if (this.oneBasedIndexSource == null)
                {
                    this.oneBasedIndexSource = new OneBasedIndexSource(this);
                }

                return this.oneBasedIndexSource;
            case BindingId.SelectByProgram:
            case BindingId.SelectByProgramAlt:
                if (this.itemIndexSource == null)
                {
                    this.itemIndexSource = new ItemIndexSource(this);
                }

                return this.itemIndexSource;
            default:
                return null;
        }
    }
}
