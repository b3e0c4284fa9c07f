/*
 * Holds one rack document: its routable objects with their routes, an ordered list of states
 * (Scene), a MIDI assignment list and trigger mappings, all tied to one undo stack. Most editing
 * methods wrap a change in an undoable action pushed onto that stack. The list callbacks from the
 * base class and from the state list then raise the matching subscriber events and either mark the
 * document modified or schedule a host update. A state switch runs ActivateState, then the host's
 * RequestFile callback, then ChangeState, then ApplyStateChange, which saves the outgoing state's
 * values into every stateful binding and applies the incoming ones. Lifecycle overrides send MIDI
 * and host events around load, reset and disposal, and a static map keyed by file path remembers
 * the last state name between loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cantabile;
using Cantabile.Racks;

/// <summary>
/// Defines a rack, its objects, routes and states
/// </summary>
public abstract class RackDocument : RackBase, PetaJson.IJsonWriting, ILifecycle
{
    /// <summary>
    /// Set between OnActivated and OnDeactivated; while true, objects added or removed get
    /// OnPrepared or OnCleared so they match the objects already in the rack.
    /// </summary>
    private bool isActive;
    /// <summary>
    /// Makes OnRoutesResolving raise the host ItemSelected notification at most once per document,
    /// and only when trigger mappings changed on load.
    /// </summary>
    private bool selectionNotified;
    /// <summary>
    /// Stops OnReset from running its events twice in a row; OnRoutesResolving clears it so the
    /// next reset runs again.
    /// </summary>
    private bool isReset;
    /// <summary>
    /// Private multicast delegates raised by the override callbacks and list handlers below;
    /// outside code attaches through the Subscribe and Unsubscribe pairs. Each is null-checked
    /// before it is invoked because an event with no handlers is null.
    /// </summary>
    private event Action<int, RoutableObject> itemAdded;
    private event Action<int, RoutableObject> itemRemoved;
    private event Action<int, int> itemMoved;
    private event Action<RoutableObject, int, Connection> childInserted;
    private event Action<RoutableObject, int, Connection> childRemoved;
    private event Action<RoutableObject, int, int> childMoved;
    private event Action<int, Scene> stateAdded;
    private event Action<int, Scene> stateRemoved;
    private event Action<int, int> stateMoved;
    private event Action<int, Scene> stateChanged;
    private event Action<int, Scene> stateLocked;
    private event Action contentsChanged;
    private event Action<Scene> currentStateChanged;
    private event Action<int, bool> activeChanged;
    /// <summary>
    /// Values handed in through RestoreStates; ChangeState reads them only when the
    /// UseRestoredValues flag is set, and treats an empty source as no values at all.
    /// </summary>
    private ValueSource restoredStates;
    /// <summary>
    /// Filled by the CurrentStateName setter during deserialization and by RenameRack from
    /// lastStateNames; RenameRack turns it into a Scene with FindStateByName after the load.
    /// </summary>
    private string pendingStateName;
    /// <summary>
    /// The state whose values the bindings currently hold; null means no current state.
    /// </summary>
    private Scene currentState;
    /// <summary>
    /// While true, ApplyCurrentStateBindings does not write live values back into the current
    /// state.
    /// </summary>
    private bool restoring;
    /// <summary>
    /// Set by ActivateState and cleared when the host runs the request callback; GetEffectiveState
    /// prefers it, so navigation and displayed names follow the requested state before the switch
    /// has happened.
    /// </summary>
    private Scene pendingState;
    /// <summary>
    /// Static, so it is shared by every document; true only while RefreshStates runs, and during
    /// that time any ChangeState call forces a reset and skips saving.
    /// </summary>
    private static bool refreshingStates;
    private event Action nameChanged;
    private string rackName;
    private string filePath;
    /// <summary>
    /// Created once in the constructor and never replaced; the OldMidiAssignments setter throws, so
    /// serialization cannot swap the instance.
    /// </summary>
    private ItemList midiAssignments;
    [Configurable("triggers", IsRequired = true)]
    private TriggerMappingCollection triggers;
    private object userData;
    public bool isDirty;
    /// <summary>
    /// Passed by reference to ApplyMappings in OnLoadCompleted; false means the mappings changed,
    /// which HasTriggerChanges reports and OnRoutesResolving turns into a selection notification.
    /// </summary>
    private bool triggersUnchanged = true;
    [Configurable("states", IsRequired = true)]
    private ObservableList2<Scene> states = new ObservableList2<Scene>();
    /// <summary>
    /// When false, OnLoadCompleted locks every state, so ApplyCurrentStateBindings never saves live
    /// values into any of them.
    /// </summary>
    private bool autoSaveStates = true;
    /// <summary>
    /// Blocking callbacks collected from ParameterBinding for activations not made by the user;
    /// they run once, after the requested state change is applied.
    /// </summary>
    private List<Action> pendingCallbacks = new List<Action>();
    /// <summary>
    /// Next id for an appended state; -1 means not yet worked out, so AddState scans the existing
    /// states once and then counts up from there.
    /// </summary>
    private long nextStateId = -1L;
    private ScreenStack<RackDocument> undoManager = new ScreenStack<RackDocument>();
    /// <summary>
    /// Per-document values stored by name through GetCustomData and SetCustomData.
    /// </summary>
    private Dictionary<string, object> customData = new Dictionary<string, object>();
    /// <summary>
    /// Static map from rack file path to the name of the state that was current when that file was
    /// last deactivated, shared by all documents.
    /// </summary>
    private static Dictionary<string, string> lastStateNames = new Dictionary<string, string>();

    /// <summary>
    /// Setup notification chain
    /// </summary>
    public RackDocument()
    {
        // Any change to the top of the undo stack marks the document modified, a pending change
        // records a change first, and a completed change raises the content-changed notification.
        undoManager.AddTopChanged(OnUndoTopChanged);
        undoManager.AddChanging(OnUndoChanging);
        undoManager.AddChanged(() => NotifyContentChanged());

        // The state list reports inserts, removals, moves and refreshes through these hooks, so
        // subscriber events fire however the list is edited, undo and redo included.
        states.AfterInsert = OnStateInserted;
        states.AfterRemove = OnStateRemovedFromList;
        states.Moved = OnStateMovedInList;
        states.Refreshed = RaiseContentsChanged;

        // The assignment list uses the rack's undo stack, so binding edits sit in the same undo
        // history as object and state edits.
        midiAssignments = new ItemList();
        midiAssignments.SetUndoManager(undoManager);
        midiAssignments.SetOwner(this);
        triggers = new TriggerMappingCollection(this);

        // Every new document starts with one input port block and one output port block;
        // AddRoutesForItem, GetFirstEntryPoint and GetFirstOutput find them by type.
        GetObjects().AddItem(new InputPorts());
        GetObjects().AddItem(new OutputPortsBlock());
    }

    /// <summary>
    /// Runs just before the document is written, so the saved file holds the live values of the
    /// current state unless that state is locked, a restore is in progress or the edition has no
    /// rack states.
    /// </summary>
    void PetaJson.IJsonWriting.OnJsonWriting(PetaJson.IJsonWriter writer)
    {
        ApplyCurrentStateBindings();
    }

    public virtual void OnInitialized()
    {
    }

    public virtual void OnActivated()
    {
        isActive = true;
        // The flag is set before objects are prepared, so an object added from inside OnPrepared
        // is also prepared.
        EnumerableExtensions2.ForEach(GetObjects(), o => o.OnPrepared());
    }

    public virtual void OnDeactivated()
    {
        // Objects are cleared while the flag is still true, and the flag is dropped only
        // afterwards.
        EnumerableExtensions2.ForEach(GetObjects(), o => o.OnCleared());
        isActive = false;
    }

    public virtual void OnUnloaded()
    {
    }

    protected override void OnLoadCompleted()
    {
        // States loaded from the file get this document as owner here, because OnStateInserted
        // returns early while loading and skips SetOwner.
        base.OnLoadCompleted();
        EnumerableExtensions2.ForEach(states, s => s.SetOwner(this));
        // Applies the loaded trigger mappings to the assignment list and clears triggersUnchanged
        // if that changed anything.
        triggers.ApplyMappings(midiAssignments, ref triggersUnchanged);
        if (!autoSaveStates)
        {
            EnumerableExtensions2.ForEach(states, s => s.SetLocked(true));
        }
        // One contents-changed event after loading, in place of the per-state events that were
        // held back during the load.
        RaiseContentsChanged();
    }

    public bool HasTriggerChanges()
    {
        return !triggersUnchanged;
    }

    protected override void OnActivationCompleted()
    {
        base.OnActivationCompleted();
    }

    protected override void OnDeactivating()
    {
        // Remember the current state of this rack file for the next time it's loaded
        if (!string.IsNullOrEmpty(GetFilePath()) && ShouldPersistState())
        {
            // A null current state removes the entry, so the next load of the same path does not
            // bring back an old state name.
            if (currentState == null)
                lastStateNames.Remove(GetFilePath());
            else
                lastStateNames[GetFilePath()] = currentState.GetName();
        }
        base.OnDeactivating();
    }

    internal override void OnRoutesResolved()
    {
        base.OnRoutesResolved();
        midiAssignments.ResolveRoutes();
    }

    internal override void OnStateLoaded()
    {
        base.OnStateLoaded();
    }

    internal void SendStartupEvents()
    {
        // While the host is restarting these events are skipped; OnReset sends the same two event
        // names with the opposite values in reverse order.
        if (!HostController.GetInstance().IsRestarting())
        {
            GetMidiAssignments().DispatchEvent(StringTable2.Get(-1952059732), 2, 0);
            GetMidiAssignments().DispatchEvent(StringTable2.Get(-1952059632), 24, 0);
        }
    }

    internal void SendLoadEvents()
    {
        // Only ordered racks notify the other host documents; other racks send nothing here.
        if (IsOrderedRack() && !HostController.GetInstance().IsRestarting())
        {
            HostController.GetInstance().NotifyDocuments(TransposeController.displayName, 9, 0);
            HostController.GetInstance().NotifyDocuments(ProjectPanel.tabKey, 24, 0);
        }
    }

    internal void SendUnloadEvents()
    {
        if (IsOrderedRack() && !HostController.GetInstance().IsRestarting())
        {
            // Sends the same two notifications as SendLoadEvents in reverse order, with the values
            // that follow the ones sent on load.
            HostController.GetInstance().NotifyDocuments(ProjectPanel.tabKey, 25, 0);
            HostController.GetInstance().NotifyDocuments(TransposeController.displayName, 10, 0);
        }
    }

    internal override void OnDisposing()
    {
        SendStartupEvents();
        SendLoadEvents();
        base.OnDisposing();
    }

    internal override void OnReset()
    {
        // A second reset before OnRoutesResolving clears the flag would send the unload events
        // again, so it returns here.
        if (isReset)
            return;

        if (!HostController.GetInstance().IsRestarting())
        {
            SendUnloadEvents();
            GetMidiAssignments().DispatchEvent(StringTable2.Get(-1952059632), 25, 0);
            GetMidiAssignments().DispatchEvent(StringTable2.Get(-1952059732), 3, 0);
        }

        isReset = true;
        base.OnReset();
    }

    internal override void OnRoutesResolving()
    {
        // Raised at most once, and only when loading changed the trigger mappings.
        if (!triggersUnchanged && !selectionNotified)
        {
            HostController.GetInstance().ItemSelected.Invoke(this);
            selectionNotified = true;
        }
        // Starts every lifecycle object; OnStateSaving releases them, so the two calls must stay
        // paired around a save.
        EnumerableExtensions2.ForEach(GetLifecycleItems(), o => o.Start());
        // Resolving routes re-arms OnReset so the next reset sends its events again.
        isReset = false;
        base.OnRoutesResolving();
    }

    internal override void OnStateSaving()
    {
        midiAssignments.PrepareForSave();
        // Lifecycle objects are released before the base save runs and started again by the next
        // OnRoutesResolving.
        EnumerableExtensions2.ForEach(GetLifecycleItems(), o => o.Release());
        base.OnStateSaving();
    }

    public void ResetAll()
    {
        // Every object is initialized first and every route is updated afterwards, so each route
        // sees its objects already reset.
        foreach (RoutableObject obj in GetObjects())
        {
            obj.OnInitialized();
        }
        foreach (Connection route in GetAllRoutes())
        {
            route.OnUpdate();
        }
    }

    internal override void OnObjectAdded(int index, RoutableObject item)
    {
        // Order: base bookkeeping, subscribers, binding-source registration, host update, and
        // finally OnPrepared if the document is active.
        base.OnObjectAdded(index, item);
        if (itemAdded != null)
            itemAdded(index, item);

        var source = item as BindingSource;
        // Objects that are binding sources are registered with the assignment list so bindings can
        // target them.
        if (source != null)
            HandleMidiInput(source);

        MarkDirty();
        if (isActive)
            item.OnPrepared();
    }

    internal override void OnObjectRemoved(int index, RoutableObject item)
    {
        // The object is cleared before the base removal, while it is still part of the rack.
        if (isActive)
            item.OnCleared();
        base.OnObjectRemoved(index, item);
        if (itemRemoved != null)
            itemRemoved(index, item);
        MarkDirty();
    }

    internal override void OnObjectMoved(int from, int to)
    {
        base.OnObjectMoved(from, to);
        if (itemMoved != null)
            itemMoved(from, to);
        MarkDirty();
    }

    internal override void OnRouteAdded(RoutableObject item, int index, Connection route)
    {
        // Route inserts, removals and moves follow the same pattern: base bookkeeping first, then
        // subscribers, then a scheduled host update.
        base.OnRouteAdded(item, index, route);
        if (childInserted != null)
            childInserted(item, index, route);
        MarkDirty();
    }

    internal override void OnRouteRemoved(RoutableObject item, int index, Connection route)
    {
        base.OnRouteRemoved(item, index, route);
        if (childRemoved != null)
            childRemoved(item, index, route);
        MarkDirty();
    }

    internal override void OnRouteMoved(RoutableObject item, int from, int to)
    {
        base.OnRouteMoved(item, from, to);
        if (childMoved != null)
            childMoved(item, from, to);
        MarkDirty();
    }

    /// <summary>
    /// Invoked when an object is added to the rack
    /// </summary>
    public void SubscribeItemAdded(Action<int, RoutableObject> action)
    {
        itemAdded += action;
    }
    public void UnsubscribeItemAdded(Action<int, RoutableObject> action)
    {
        itemAdded -= action;
    }

    /// <summary>
    /// Invoked when an object is removed from the rack
    /// </summary>
    public void SubscribeItemRemoved(Action<int, RoutableObject> action)
    {
        itemRemoved += action;
    }
    public void UnsubscribeItemRemoved(Action<int, RoutableObject> action)
    {
        itemRemoved -= action;
    }

    /// <summary>
    /// Invoked when an object has been moved to a new index
    /// </summary>
    public void SubscribeItemMoved(Action<int, int> action)
    {
        itemMoved += action;
    }
    public void UnsubscribeItemMoved(Action<int, int> action)
    {
        itemMoved -= action;
    }

    /// <summary>
    /// Invoked when a route is inserted into an object
    /// </summary>
    public void SubscribeChildInserted(Action<RoutableObject, int, Connection> action)
    {
        childInserted += action;
    }
    public void UnsubscribeChildInserted(Action<RoutableObject, int, Connection> action)
    {
        childInserted -= action;
    }

    /// <summary>
    /// Invoked when a route is removed from an object
    /// </summary>
    public void SubscribeChildRemoved(Action<RoutableObject, int, Connection> action)
    {
        childRemoved += action;
    }
    public void UnsubscribeChildRemoved(Action<RoutableObject, int, Connection> action)
    {
        childRemoved -= action;
    }

    /// <summary>
    /// Invoked when a route of an object has been moved
    /// </summary>
    public void SubscribeChildMoved(Action<RoutableObject, int, int> action)
    {
        childMoved += action;
    }
    public void UnsubscribeChildMoved(Action<RoutableObject, int, int> action)
    {
        childMoved -= action;
    }

    /// <summary>
    /// Invoked when a state is added to the rack
    /// </summary>
    public void SubscribeStateAdded(Action<int, Scene> action)
    {
        stateAdded += action;
    }
    public void UnsubscribeStateAdded(Action<int, Scene> action)
    {
        stateAdded -= action;
    }

    /// <summary>
    /// Invoked when a state is removed from the rack
    /// </summary>
    public void SubscribeStateRemoved(Action<int, Scene> action)
    {
        stateRemoved += action;
    }
    public void UnsubscribeStateRemoved(Action<int, Scene> action)
    {
        stateRemoved -= action;
    }

    /// <summary>
    /// Invoked when a state is moved within the rack
    /// </summary>
    public void SubscribeStateMoved(Action<int, int> action)
    {
        stateMoved += action;
    }
    public void UnsubscribeStateMoved(Action<int, int> action)
    {
        stateMoved -= action;
    }

    /// <summary>
    /// Invoked when a state is changed but not added/deleted/moved.
    /// </summary>
    public void SubscribeStateChanged(Action<int, Scene> action)
    {
        stateChanged += action;
    }
    public void UnsubscribeStateChanged(Action<int, Scene> action)
    {
        stateChanged -= action;
    }

    /// <summary>
    /// Invoked when the lock of a state is changed
    /// </summary>
    public void SubscribeStateLocked(Action<int, Scene> action)
    {
        stateLocked += action;
    }
    public void UnsubscribeStateLocked(Action<int, Scene> action)
    {
        stateLocked -= action;
    }

    /// <summary>
    /// Invoked when the list of states has been refreshed
    /// </summary>
    public void SubscribeContentsChanged(Action action)
    {
        contentsChanged += action;
    }
    public void UnsubscribeContentsChanged(Action action)
    {
        contentsChanged -= action;
    }

    /// <summary>
    /// Invoked when the current state has changed.
    /// </summary>
    public void SubscribeCurrentStateChanged(Action<Scene> action)
    {
        currentStateChanged += action;
    }
    public void UnsubscribeCurrentStateChanged(Action<Scene> action)
    {
        currentStateChanged -= action;
    }

    /// <summary>
    /// Invoked when the active state of an object is changed
    /// </summary>
    public void SubscribeActiveChanged(Action<int, bool> action)
    {
        activeChanged += action;
    }
    public void UnsubscribeActiveChanged(Action<int, bool> action)
    {
        activeChanged -= action;
    }

    /// <summary>
    /// Does nothing unless the document has an activation context, so editing a document that is
    /// not attached to the host triggers no host update.
    /// </summary>
    public void MarkDirty()
    {
        if (GetActivationContext() != null)
            HostController.GetInstance().ScheduleEnabledItemsUpdate();
    }

    internal void RaiseActiveChanged(int index, bool active)
    {
        if (activeChanged != null)
            activeChanged(index, active);
    }

    /// <summary>
    /// Find a state by name, or the first or last state for the special names
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public Scene FindStateByName(string name)
    {
        if (name == null)
        {
            return null;
        }

        if (name == StringTable2.Get(-1952057536) && states.Count > 0)
        {
            return states[0];
        }

        if (name == StringTable2.Get(-1952158584) && states.Count > 0)
        {
            return states[states.Count - 1];
        }

        // Returns null when no name matches.
        return states.FirstOrDefault(o => string.Compare(o.GetName(), name, true) == 0);
    }

    internal void NotifyStateChanged(Scene state)
    {
        // Marks the document modified before subscribers run; the index passed to them is -1 if
        // the state is not in the list.
        MarkModified(false, ModifySource.StateChanged);
        if (stateChanged != null)
        {
            stateChanged(states.IndexOf(state), state);
        }
    }

    /// <summary>
    /// The full list of states (ordered)
    /// </summary>
    public ObservableList2<Scene> GetStates()
    {
        return states;
    }

    /// <summary>
    /// Find a state by its program number
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public Scene FindStateById(int id)
    {
        // Matches on the banked program number, not on GetId, and returns the first match or null.
        return GetStates().FirstOrDefault(o => o.GetBankedProgramNumber() == id);
    }

    /// <summary>
    /// Return all objects of the rack whose settings are stored with its states
    /// </summary>
    public IEnumerable<IStatefulObject> EnumerateBindings()
    {
        foreach (var o in GetObjects().OfType<IStatefulObject>())
            yield return o;

        foreach (var o in GetAllRoutes().OfType<IStatefulObject>())
            yield return o;

        foreach (var o in GetMidiAssignments().GetAssignments().OfType<IStatefulObject>())
            yield return o;

        foreach (var o in GetMidiAssignments().GetBindings().OfType<IStatefulObject>())
            yield return o;

        foreach (var o in GetTriggers().OfType<IStatefulObject>())
            yield return o;

        var extra = GetExtraBindings();
        if (extra != null)
        {
            foreach (var o in extra)
                yield return o;
        }
    }

    /// <summary>
    /// Returning null is allowed; EnumerateBindings checks for it and then yields nothing more.
    /// </summary>
    internal virtual IEnumerable<IStatefulObject> GetExtraBindings()
    {
        return null;
    }

    /// <summary>
    /// Get the stored values of all objects in the rack (may return null if there are none)
    /// </summary>
    /// <returns></returns>
    public ValueSource CaptureStates()
    {
        // Created only when the first non-null value appears, so the method returns null when no
        // binding has anything to store.
        ValueSource values = null;
        foreach (var binding in EnumerateBindings())
        {
            object value = binding.GetStateController().CaptureState();
            if (value != null)
            {
                if (values == null)
                    values = new ValueSource();
                // Each value is keyed by its binding's title.
                values.SetValue(binding.GetTitle(), value);
            }
        }
        return values;
    }

    public void RestoreStates(ValueSource values)
    {
        // Only stores the values; ChangeState uses them on calls that carry UseRestoredValues, and
        // they are kept for later calls as well.
        restoredStates = values;
    }

    [Configurable("currentState")]
    public string CurrentStateName
    {
        get { return currentState == null ? null : currentState.GetName(); }
        // The setter does not switch state; it only records the name for RenameRack, so reading
        // this property straight after setting it still returns the old current state's name.
        set { pendingStateName = value; }
    }

    [Configurable("autoSaveStates", IsHidden = true)]
    public bool _AutoSaveStates
    {
        get { return autoSaveStates; }
        set { autoSaveStates = value; }
    }

    internal void SetCurrentState(Scene newState)
    {
        // Assigning the state that is already current raises nothing.
        if (currentState == newState)
            return;

        var prev = currentState;
        currentState = newState;

        if (currentStateChanged != null)
            currentStateChanged(prev);
    }

    internal bool IsRestoring()
    {
        return restoring;
    }

    internal void SetRestoring(bool set)
    {
        restoring = set;
    }

    internal void ApplyCurrentStateBindings()
    {
        // Without the rack-states edition nothing is saved at all.
        if (!AppInfo.HasEdition(FeatureFlag.RackStates))
            return;

        // Saving happens only when there is a current state, it is not locked and no restore is in
        // progress; values go into the current state's id, so every Scene sharing that id shares
        // them.
        if (!IsRestoring() && currentState != null && !currentState.IsLocked())
        {
            // Save the values of all objects into the current state
            foreach (var binding in EnumerateBindings())
            {
                binding.GetStateController().SaveState(currentState.GetId());
            }

            HostController.GetInstance().GetAudioEngine().RaiseLog(string.Format(StringTable2.Get(-1952158529), currentState.GetName()), LogLevel.Info);
        }
    }

    /// <summary>
    /// Request the specified state to become current
    /// </summary>
    public void ActivateState(Scene state, bool fromUser, bool ignoreOperationMode)
    {
        // A state that is not in this document's list is ignored; a null state passes this check.
        if (state != null && !GetStates().Contains(state))
            return;

        if (!fromUser)
        {
            // For activations not made by the user, a waiting blocking callback is taken from
            // ParameterBinding and held until the switch completes.
            Action callback = ParameterBinding.TakeBlockingCallback();
            if (callback != null)
                pendingCallbacks.Add(callback);
        }

        string label = ProgramNumberConverter.FormatProgramNumber(state.GetBankedProgramNumber());
        // A non-blank program number is formatted with a table pattern and prefixed to the state
        // name shown in the host request.
        if (!string.IsNullOrWhiteSpace(label))
            label = string.Format(StringTable2.Get(-1952158553), label);

        // Marks the requested state as pending so GetEffectiveState reports it until the host runs
        // the callback.
        pendingState = state;
        HostController.GetInstance().RequestFile(fromUser, StringTable2.Get(-1952166152), label + state.GetName(), () =>
        {
            pendingState = null;
            // The switch saves the outgoing state, notifies the host and is skipped when the state
            // is already current.
            ChangeState(state, MakeCurrentFlags.SaveCurrentState | MakeCurrentFlags.NotifyHost | MakeCurrentFlags.SkipIfUnchanged);
            if (pendingCallbacks.Count > 0)
            {
                // The list is copied and cleared before the callbacks run, so a callback that
                // starts another activation adds to a fresh list rather than the one being walked.
                var callbacks = pendingCallbacks.ToArray();
                pendingCallbacks.Clear();
                for (int i = 0; i < callbacks.Length; i++)
                {
                    callbacks[i]();
                }
            }
        });
        // Refreshes selection status right after the request is made, without waiting for the
        // callback.
        HostController.GetInstance().RefreshSelectionStatus();
    }

    public string DescribeBinding(IStatefulObject binding)
    {
        // Objects that are routable get their rack name added to the description through a table
        // pattern; other bindings return their description alone.
        var obj = binding as RoutableObject;
        if (obj != null)
            return string.Format(StringTable2.Get(-1952158373), binding.GetDescription(), obj.ReadName());
        return binding.GetDescription();
    }

    public void RefreshCurrentState()
    {
        // Applies the current state again with a forced reset and any restored values; a null
        // current state resets the bindings with state id 0.
        ChangeState(GetCurrentState(), MakeCurrentFlags.ForceReset | MakeCurrentFlags.UseRestoredValues);
    }

    public void SetAllRoutesEnabled(bool enabled)
    {
        // Passes the flag to every rack host object in this document.
        foreach (var host in GetObjects().OfType<RackHost2>())
        {
            host.SetResetRackState(enabled);
        }
    }

    public virtual void RefreshStates()
    {
        try
        {
            // The static flag is cleared in finally, so an exception during refresh cannot leave
            // every later ChangeState forcing resets.
            refreshingStates = true;
            RefreshCurrentState();
        }
        finally
        {
            refreshingStates = false;
        }

        // Media players start their transport only after the state refresh has finished.
        foreach (var player in GetObjects().OfType<MediaPlayerRack>())
        {
            player.StartTransport();
        }
    }

    /// <summary>
    /// Makes the specified state current.
    /// </summary>
    /// <param name="newState">The new current state (or null, if no current state)</param>
    /// <param name="flags">How the state change is applied</param>
    public void ChangeState(Scene newState, MakeCurrentFlags flags)
    {
        // Without the rack-states edition the call does nothing, even with a null state.
        if (!AppInfo.HasEdition(FeatureFlag.RackStates))
            return;

        // A state from another list is ignored; null is accepted and means "no current state".
        if (newState != null && !GetStates().Contains(newState))
            return;

        bool saveCurrent = (flags & MakeCurrentFlags.SaveCurrentState) != 0;
        bool notifyHost = (flags & MakeCurrentFlags.NotifyHost) != 0;
        bool skipIfUnchanged = (flags & MakeCurrentFlags.SkipIfUnchanged) != 0;
        bool forceReset = (flags & MakeCurrentFlags.ForceReset) != 0;

        // A state marked reset-on-load always forces a reset, whatever flags were passed.
        if (newState != null && newState.IsResetOnLoad())
            forceReset = true;

        // During RefreshStates every change is forced and nothing is saved, so a refresh never
        // overwrites stored values with live ones.
        if (refreshingStates)
        {
            forceReset = true;
            saveCurrent = false;
        }

        // A forced reset always runs, even when the state is unchanged.
        if (forceReset)
            skipIfUnchanged = false;

        ValueSource values = null;
        if ((flags & MakeCurrentFlags.UseRestoredValues) != 0)
        {
            values = restoredStates;
            // An empty restored source is dropped, so it can neither block the skip nor reach
            // ApplyState.
            if (values != null && values.IsEmpty())
                values = null;
        }

        if (values != null)
            skipIfUnchanged = false;

        // Example: ActivateState passes SaveCurrentState, NotifyHost and SkipIfUnchanged; if the
        // requested state is already current, is not reset-on-load, no refresh is running and no
        // restored values apply, the call returns here and nothing happens.
        if (skipIfUnchanged && currentState == newState && values == null)
            return;

        if (forceReset)
        {
            // A forced reset also sends every parameter binding back to the start of its sequence.
            foreach (ParameterBinding binding in midiAssignments.GetBindings())
            {
                binding.ResetSequenceIndex();
            }
        }

        // The whole change runs inside RunSuspended with the flags already worked out.
        RunSuspended(() => ApplyStateChange(newState, saveCurrent, notifyHost, skipIfUnchanged, forceReset, values));
    }

    private void ApplyStateChange(Scene newState, bool saveCurrent, bool notifyHost, bool skipIfUnchanged, bool forceReset, ValueSource values)
    {
        using (new WorkScope())
        {
            // A state owned by another document throws; a null state skips this check.
            if (newState != null && newState.GetOwner() != this)
                throw new ArgumentException(StringTable2.Get(-1952157751));

            // For racks with a preserved state, the before-change event goes out first, and
            // ordered racks also notify the host if asked.
            if (GetPreserveState() && !HostController.GetInstance().IsRestarting())
            {
                GetMidiAssignments().DispatchEvent(StringTable2.Get(-1952059632), 25, 0);
                if (IsOrderedRack() && notifyHost)
                    HostController.GetInstance().NotifyDocuments(ProjectPanel.tabKey, 25, 0);
            }

            // Compares ids, not references, so two Scene objects sharing one id, as AddState can
            // create, count as the same state.
            bool sameState = currentState != null && newState != null && currentState.GetId() == newState.GetId();

            // Start time in milliseconds for the elapsed-time log at the end.
            uint started = AudioEngine.SystemTimeMS();
            DebugLog.Error(StringTable2.Get(-1952157716), new object[] { newState == null ? StringTable2.Get(-1952157816) : newState.GetName(), GetNameOrFileName() });

            using (DebugLog.BeginScope())
            {
                using (HostController.GetInstance().GetAudioEngine().BeginActivityScope())
                {
                    // Save current state
                    if (!sameState && saveCurrent)
                        ApplyCurrentStateBindings();

                    // Set current state
                    var prev = currentState;
                    currentState = newState;

                    // Notify
                    if (currentStateChanged != null && prev != currentState)
                        currentStateChanged(prev);

                    // Example: with SkipIfUnchanged set and no forced reset, moving between two
                    // states sharing id 4 sets apply to false, and so does moving to null without
                    // restored values; without SkipIfUnchanged or with a forced reset, apply ends
                    // up true in every case.
                    bool apply = true;
                    if (sameState)
                        apply = false;
                    if (currentState == null && values == null)
                        apply = false;
                    if (forceReset || !skipIfUnchanged)
                        apply = true;

                    if (apply)
                    {
                        RecordChange(StringTable2.Get(-1952157763));
                        foreach (var binding in EnumerateBindings())
                        {
                            DebugLog.Write(LogLevel.Debug, StringTable2.Get(-1952157783), new object[] { DescribeBinding(binding) });
                            // A null current state applies with id 0; every binding gets the same
                            // restored values and reset flag.
                            binding.GetStateController().ApplyState(currentState == null ? 0L : currentState.GetId(), values, forceReset);
                            DebugLog.Write(LogLevel.Debug, StringTable2.Get(-1952158641));
                        }
                        // Raised once after all bindings are applied, not once per binding.
                        NotifyContentChanged();
                    }
                    else
                    {
                        DebugLog.Write(LogLevel.Debug, StringTable2.Get(-1952158597));
                    }

                    // For racks with a preserved state, the after-change event is dispatched, and
                    // ordered racks also notify the host when NotifyHost was set.
                    if (GetPreserveState())
                    {
                        DebugLog.Write(LogLevel.Debug, StringTable2.Get(-1952158698));
                        GetMidiAssignments().DispatchEvent(ConfigTab.TabId, 24, 0);
                        DebugLog.Write(LogLevel.Debug, StringTable2.Get(-1952158672));
                        if (IsOrderedRack() && notifyHost)
                        {
                            DebugLog.Write(LogLevel.Debug, StringTable2.Get(-1952158684));
                            HostController.GetInstance().NotifyDocuments(ProjectPanel.tabKey, 24, 0);
                            DebugLog.Write(LogLevel.Debug, StringTable2.Get(-1952158672));
                        }
                    }
                }
            }

            DebugLog.Write(LogLevel.Debug, StringTable2.Get(-1952158522));
            // Unsigned subtraction of two millisecond readings; the result is logged through
            // DebugLog.Error.
            uint elapsed = AudioEngine.SystemTimeMS() - started;
            DebugLog.Error(StringTable2.Get(-1952158492), new object[] { elapsed });
        }
    }

    public Scene GetCurrentState()
    {
        return currentState;
    }

    /// <summary>
    /// Sets the field directly: no event, no save and no values applied.
    /// </summary>
    public void SetCurrentStateSilently(Scene state)
    {
        currentState = state;
    }

    public Scene GetLastOrCurrentState()
    {
        return GetEffectiveState(true);
    }

    /// <summary>
    /// Locates the current state, taking into account a pending state change
    /// </summary>
    /// <returns></returns>
    private Scene GetEffectiveState(bool includePending)
    {
        // With includePending the requested but not yet applied state wins; without it, only the
        // real current state counts.
        if (includePending && pendingState != null)
            return pendingState;
        return currentState;
    }

    public string GetCurrentStateColor()
    {
        // Returns null without an effective state, otherwise the formatted banked program number
        // of that state.
        var state = GetEffectiveState(true);
        if (state == null)
            return null;
        return ProgramNumberConverter.FormatProgramNumber(state.GetBankedProgramNumber());
    }

    /// <summary>
    /// Return the current state name
    /// </summary>
    /// <returns></returns>
    public string GetResolvedStateName()
    {
        var state = GetEffectiveState(true);
        if (state != null)
            return state.GetName();
        return null;
    }

    /// <summary>
    /// Return the name of the state at an offset from the current state
    /// </summary>
    /// <returns></returns>
    public string GetAdjacentStateName(int offset)
    {
        // Example: with three states and the effective one at index 2, offset +1 gives index 3 and
        // returns an empty string. With no effective state, a positive offset names the first
        // state and zero or a negative offset names the last.
        var state = GetEffectiveState(true);
        if (state == null)
        {
            if (GetStates().Count == 0)
                return string.Empty;

            // No actual current state
            return GetStates()[offset > 0 ? 0 : GetStates().Count - 1].GetName();
        }

        int index = GetStates().IndexOf(state) + offset;
        if (index >= 0 && index < GetStates().Count)
            return GetStates()[index].GetName();

        return string.Empty;
    }

    /// <summary>
    /// Jump to a different state by offset from the current state
    /// </summary>
    /// <param name="offset"></param>
    /// <param name="bWrap"></param>
    /// <returns></returns>
    public bool MoveState(int offset, bool bFromUser, bool bWrap, bool ignoreOperationMode)
    {
        // The pending state is taken into account only for user moves; other moves start from the
        // real current state.
        var state = GetEffectiveState(bFromUser);

        // If current state isn't an actual state, then wrap around to other end
        if (state == null)
        {
            // With no current state, any nonzero move goes to an end of the list: positive offsets
            // to the first state, others to the last.
            if (GetStates().Count == 0)
                return false;

            ActivateState(GetStates()[offset > 0 ? 0 : GetStates().Count - 1], bFromUser, ignoreOperationMode);
            return true;
        }

        int next = GetStates().IndexOf(state) + offset;
        if (bWrap)
        {
            // Wrapping goes to the far end and is not modulo: with four states, index 0 and offset
            // -1 gives 3, and index 2 and offset +3 gives 5, which becomes 0.
            if (next < 0)
                next = GetStates().Count - 1;
            if (next >= GetStates().Count)
                next = 0;
        }

        // Without wrapping, an index past either end returns false and activates nothing.
        if (next >= 0 && next < GetStates().Count)
        {
            ActivateState(GetStates()[next], bFromUser, ignoreOperationMode);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Activate the first state in the rack
    /// </summary>
    public void ActivateFirstState(bool bFromUser, bool ignoreOperationMode)
    {
        // Does nothing on an empty list; otherwise the request goes through ActivateState like any
        // other switch.
        if (GetStates().Count == 0)
            return;

        ActivateState(GetStates()[0], bFromUser, ignoreOperationMode);
    }

    /// <summary>
    /// Activate the last state in the rack
    /// </summary>
    public void ActivateLastState(bool bFromUser, bool ignoreOperationMode)
    {
        if (GetStates().Count == 0)
            return;

        ActivateState(GetStates()[GetStates().Count - 1], bFromUser, ignoreOperationMode);
    }

    private void OnStateInserted(int index, Scene state)
    {
        // During loading no events fire and no owner is set; OnLoadCompleted sets owners
        // afterwards.
        if (IsLoading())
            return;

        state.SetOwner(this);

        if (stateAdded != null)
            stateAdded(index, state);

        MarkModified(false, ModifySource.StateAdded);
    }

    public int CountStatesWithId(long id)
    {
        // Used after a removal, when the removed state is no longer counted, to tell whether any
        // remaining state still uses its id.
        return states.Count(s => s.GetId() == id);
    }

    /// <summary>
    /// Called when a state is removed
    /// </summary>
    private void OnStateRemovedFromList(int index, Scene state)
    {
        // Discard the stored values when no other state uses the same id
        if (CountStatesWithId(state.GetId()) == 0)
            EnumerableExtensions2.ForEach(EnumerateBindings(), b => b.GetStateController().DeleteState(state.GetId()));

        // Removal events are not raised while loading, but stored values and the current state are
        // still handled.
        if (!IsLoading() && stateRemoved != null)
            stateRemoved(index, state);

        // Removing the current state switches to no state without saving; the owner is cleared
        // only afterwards, and the null state skips the owner check anyway.
        if (currentState == state)
            ChangeState(null, MakeCurrentFlags.NotifyHost | MakeCurrentFlags.SkipIfUnchanged);

        state.SetOwner(null);

        MarkModified(false, ModifySource.StateRemoved);
    }

    /// <summary>
    /// Called when state is moved
    /// </summary>
    private void OnStateMovedInList(int from, int to)
    {
        // Moves during loading raise no event but still mark the document modified.
        if (!IsLoading() && stateMoved != null)
            stateMoved(from, to);

        MarkModified(false, ModifySource.StateMoved);
    }

    private void RaiseContentsChanged()
    {
        if (contentsChanged != null)
            contentsChanged();
    }

    /// <summary>
    /// Add a new state to the rack
    /// </summary>
    /// <param name="name"></param>
    /// <param name="number"></param>
    /// <param name="next">The state to insert before (or null to append)</param>
    /// <param name="resetOnLoad"></param>
    /// <param name="locked"></param>
    public Scene AddState(string name, int number, Scene next, bool resetOnLoad, bool locked)
    {
        // Work out next ID
        long nextId;
        // A state inserted before another shares that state's id, and so its stored values, until
        // values are saved into that id again.
        if (next != null)
            nextId = next.GetId();
        else
        {
            nextId = nextStateId;
            if (nextId < 0)
                nextId = states.Count == 0 ? 1 : states.Max(by => by.GetId()) + 1;
            nextStateId = nextId + 1;
        }

        // Create the state
        var state = new Scene(nextId, name, number);
        state.SetLocked(locked);
        state.SetResetOnLoad(resetOnLoad);
        // Inserted through the undo stack before the next state, or at the end of the list, so the add can be undone.
        undoManager.ShowScreen(this, new ListInsertionEdit(false, next == null ? states.Count : states.IndexOf(next), state));

        if (next == null)
        {
            state.Remove();
        }
        else
        {
            // If the next was current, then this new object becomes current
            if (currentState == next)
                SetCurrentState(state);
            MarkModified(false, ModifySource.InsertState);
        }

        // Every rack host in this document gets its reset flag turned off after a state is added.
        SetAllRoutesEnabled(false);

        return state;
    }

    /// <summary>
    /// Delete a state from the rack
    /// </summary>
    /// <param name="state">The state to be deleted</param>
    public void RemoveState(Scene state)
    {
        int index = states.IndexOf(state);
        // Pushed as a removal action, so OnStateRemovedFromList does the cleanup and undo puts the
        // state back.
        undoManager.ShowScreen(this, new ListInsertionEdit(true, index, state));
    }

    public void ReorderState(int from, int to)
    {
        undoManager.ShowScreen(this, new SwapItemsAction2(from, to));
    }

    /// <summary>
    /// Change the name, number and reset flag of a state
    /// </summary>
    public void UpdateStateProperties(Scene state, string newName, int number, bool resetOnLoad)
    {
        // Nothing changes when name, number and reset flag already match, so no empty undo entry
        // is pushed.
        if (state.GetName() == newName && state.GetBankedProgramNumber() == number && state.IsResetOnLoad() == resetOnLoad)
            return;

        undoManager.ShowScreen(this, new ParameterChangeCommand(state, newName, number, resetOnLoad));
    }

    public void SetStateBypassed(Scene state, bool locked)
    {
        // Does nothing when the lock already matches the request; otherwise an undoable action
        // carries the state id with the old and new lock values.
        if (state.IsLocked() == locked)
            return;

        undoManager.ShowScreen(this, new TrackVisibilityCommand(this, state.GetId(), state.IsLocked(), locked));
    }

    internal void SetStateLockedById(long stateid, bool locked)
    {
        // Applies to every state with the given id, not just the first, raising the lock event and
        // marking the document modified once per match.
        for (int i = 0; i < states.Count; i++)
        {
            if (states[i].GetId() == stateid)
            {
                states[i].SetLocked(locked);
                if (stateLocked != null)
                    stateLocked(i, states[i]);
                MarkModified(false, ModifySource.StateLocked);
            }
        }
    }

    public void SetStateNumber(Scene state, int number)
    {
        undoManager.ShowScreen(this, new RangeMoveAction(state, number));
    }

    public void SetStateColor(Scene state, BasicColor color)
    {
        undoManager.ShowScreen(this, new ColorChangeCommand(state, color));
    }

    public void SortStates(Comparison<Scene> sort)
    {
        // Lists with fewer than two states stay as they are and push no undo entry.
        if (GetStates().Count < 2)
            return;

        // Get a copy of the list of states and sort it
        var newOrder = states.ToList();
        // The copy is sorted and handed to an undoable action; the state list itself is not
        // touched here. List.Sort is not stable, so states the comparison treats as equal may
        // change order.
        newOrder.Sort(sort);

        undoManager.ShowScreen(this, new TrackListSwapper(newOrder));
    }

    public string GetDisplayName()
    {
        // The rack name wins over the file path; with neither set this returns null.
        if (rackName != null)
            return rackName;
        return filePath;
    }

    public void SubscribeNameChanged(Action action)
    {
        nameChanged += action;
    }

    public void UnsubscribeNameChanged(Action action)
    {
        nameChanged -= action;
    }

    /// <summary>
    /// Sets the name of the rack
    /// </summary>
    /// <param name="value"></param>
    public void SetName(string value)
    {
        // The event fires on every call, even when the name is unchanged.
        rackName = value;
        if (nameChanged != null)
            nameChanged();
    }

    public string GetNameOrFileName()
    {
        if (rackName != null)
            return rackName;

        // Path.GetFileNameWithoutExtension returns null for a null path, so an unnamed and unsaved
        // rack gives null.
        return Path.GetFileNameWithoutExtension(filePath);
    }

    public virtual string GetTitle()
    {
        return GetNameOrFileName();
    }

    /// <summary>
    /// Gets the name of the rack
    /// </summary>
    /// <returns></returns>
    public string GetFullDisplayName()
    {
        // Falls back from the rack name to the file name, then to a localized default that depends
        // on whether the rack is ordered.
        if (rackName != null)
            return rackName;

        if (string.IsNullOrEmpty(filePath))
        {
            if (!IsOrderedRack())
                return Localizer.Localize(StringTable2.Get(-1952158389));
            return Localizer.Localize(StringTable2.Get(-1952137800));
        }

        return Path.GetFileNameWithoutExtension(filePath);
    }

    /// <summary>
    /// Gets the name of the rack, prefixed with its kind
    /// </summary>
    public override string RoutableName
    {
        get
        {
            string name;
            // A file path takes priority over the rack name here, unlike GetNameOrFileName; the
            // result goes through a table pattern with a kind prefix.
            if (filePath != null)
                name = Path.GetFileNameWithoutExtension(filePath);
            else
                name = GetNameOrFileName();

            return string.Format(StringTable2.Get(-1952158373), IsAdaRack() ? StringTable2.Get(-1952059732) : StringTable2.Get(-1952125172), name);
        }
    }

    public string GetFilePath()
    {
        return filePath;
    }

    public void SetFilePath(string path)
    {
        filePath = path;
    }

    public string GetFileName()
    {
        // With no path this returns a table default string instead of null.
        if (filePath == null)
            return StringTable2.Get(-1952137800);

        return Path.GetFileNameWithoutExtension(filePath);
    }

    public void SaveAs(string path, bool commit)
    {
        // Objects and assignments are told about the new path before the file is written.
        NotifyRename(path);
        Serializer.Save(path, this, SerializeOptions.Document, null);
        // Only a committing save clears the modified state; the path is logged in both cases.
        if (commit)
            CommitModified();
        HostController.GetInstance().LogMessage(GetFilePath());
    }

    public void RenameRack(string path)
    {
        // Loads the file into this instance while processing is suspended, then picks the state to
        // make current.
        RunSuspended(() =>
        {
            Serializer.Load(path, this, SerializeOptions.None);

            // Restore the state that was current when this rack file was last used
            if (ShouldPersistState() && path != null && lastStateNames.ContainsKey(path))
                pendingStateName = lastStateNames[path];

            // An unknown or null name resolves to null, leaving the document with no current
            // state.
            ChangeState(FindStateByName(pendingStateName), MakeCurrentFlags.NotifyHost | MakeCurrentFlags.SkipIfUnchanged | MakeCurrentFlags.UseRestoredValues);
            NotifyRenamed(path);
        });
        // After a load the undo history is emptied and the document counts as unmodified.
        undoManager.Reset();
        CommitModified();
    }

    public virtual void NotifyRename(string path)
    {
        // Each object receives OnFileOpened with the path, then the assignment list is notified.
        EnumerableExtensions2.ForEach(GetObjects(), o => o.OnFileOpened(path));
        midiAssignments.OnFileOpened();
    }

    public virtual void NotifyRenamed(string path)
    {
        EnumerableExtensions2.ForEach(GetObjects(), o => o.OnFileClosed(path));
        midiAssignments.OnFileClosed();
    }

    public ScreenStack<RackDocument> GetUndoManager()
    {
        return undoManager;
    }

    public string MakeUniqueName(RoutableObjectKind kind, string baseName, int number, bool addNumber)
    {
        // The first try is the bare base name unless addNumber is set; after any clash every later
        // try is numbered with the next value of number through the table pattern. Example: base
        // name taken, number 2 and addNumber false tries the base name, then the number 2, then 3,
        // until a name is free.
        bool numbered = addNumber;
        while (true)
        {
            string candidate;
            if (numbered)
                candidate = string.Format(StringTable2.Get(-1952068751), baseName, number++);
            else
                candidate = baseName;

            if (FindObject(kind, candidate) == null)
                return candidate;

            numbered = true;
        }
    }

    public string MakeUniquePluginName(string baseName, string pluginId)
    {
        // The numbering starts one past the count of plugins with the same plugin id.
        int count = GetObjects().OfType<PluginHost>().Count(p => p.PluginId == pluginId);
        return MakeUniqueName(RoutableObjectKind.Plugin, baseName, count + 1, true);
    }

    private static string StripTrailingNumber(string name)
    {
        if (name == null)
            return null;

        // Example: "Synth 12" gives "Synth", "Synth 1a" stays the same, "Synth" without a space
        // stays the same, and "Synth " with a trailing space gives "Synth" because no characters
        // follow the space.
        int space = name.LastIndexOf(' ');
        if (space < 0)
            return name;

        for (int i = space + 1; i < name.Length; i++)
        {
            if (!char.IsDigit(name[i]))
                return name;
        }

        return name.Substring(0, space);
    }

    internal IEnumerable<RoutingSourceInfo> CreateSourceRoutes(IEnumerable<RoutableObject> items)
    {
        // Lazy: yields routes from objects outside the set that target any object in it; items is
        // walked again for each object, so it should be a stable collection.
        foreach (var obj in GetObjects().Where(o => !items.Contains(o)))
        {
            foreach (var route in obj.GetRoutes().Where(r => r.TargetsAny(items)))
            {
                yield return new RoutingSourceInfo(route);
            }
        }
    }

    public RackRouting CopyItems(IEnumerable<RoutableObject> items, bool clone)
    {
        var routing = new RackRouting();
        // The source instance id is stored so PasteItems can tell a paste into the same document
        // from a paste into another one.
        routing.OriginalInstanceID = GetInstanceGuid();
        routing.Objects.AddRange(items);
        routing.SourceRoutes.AddRange(CreateSourceRoutes(items));
        if (!clone)
            return routing;
        // Without clone the routing holds the live objects; with it, a serialized copy is
        // returned.
        return Serializer.Clone<RackRouting>(routing);
    }

    public void AddRoutesForItem(RackRouting routing, RoutableObject item, bool addInput, bool addOutput)
    {
        if (addInput)
        {
            string source = null;
            bool ignoreSharedTranspose;
            // Song projects take the host's default MIDI input and keep shared transpose; racks
            // take their own first MIDI input port and ignore shared transpose.
            if (this is SongProject)
            {
                var input = HostController.GetInstance().GetAudioEngine().MidiInputPorts.FirstOrDefault(i => i.Default);
                if (input != null)
                    source = input.Name;
                ignoreSharedTranspose = false;
            }
            else
            {
                var input = (this as Rack).GetMidiPorts().FirstOrDefault(p => p.IsInput);
                if (input != null)
                    source = input.Describe();
                ignoreSharedTranspose = true;
            }

            if (source != null)
            {
                var route = new MidiRoute();
                route.SetSourcePort(source);
                route.SetTargetPort(item.GetSecondaryPorts(false).FirstOrDefault());
                route.SetTargetKind(item.GetKind());
                route.SetTargetName(item.ReadName());
                route.SetIgnoreSharedTranspose(ignoreSharedTranspose);

                var inputs = GetObjects().OfType<InputPorts>().SingleOrDefault();
                if (inputs != null)
                {
                    // The input route goes into the routing as a source route from the input port
                    // block and is added when the routing is pasted; without an input block
                    // nothing is added.
                    routing.SourceRoutes.Add(new RoutingSourceInfo() { Route = route, SourceKind = inputs.GetRoutableKind(), SourceName = inputs.ReadName() });
                }
            }
        }

        if (addOutput)
        {
            // The output route needs a first backup port on the item, an output target and an
            // output block, and is added straight to the item's routes.
            string port = item.GetBackupPorts(false).FirstOrDefault();
            if (port != null)
            {
                var outputs = GetObjects().OfType<OutputPortsBlock>().SingleOrDefault();
                string target = null;
                if (this is SongProject)
                {
                    var output = HostController.GetInstance().GetAudioEngine().AudioOutputPorts.FirstOrDefault(o => o.Default);
                    if (output != null)
                        target = output.Name;
                }
                else
                {
                    var output = (this as Rack).GetAudioPorts().FirstOrDefault(p => !p.IsInput);
                    if (output != null)
                        target = output.Describe();
                }

                if (target != null && outputs != null)
                {
                    var route = new AudioRouteObject();
                    route.SetSourcePort(port);
                    route.SetTargetKind(outputs.GetRoutableKind());
                    route.SetTargetName(outputs.ReadName());
                    route.SetTargetPort(target);
                    item.GetRoutes().AddItem(route);
                }
            }
        }
    }

    public void PasteItems(RackRouting routing, int index)
    {
        // A negative index appends after the last object.
        if (index < 0)
            index = GetObjects().Count;

        // From another document the id filter gets an empty set; within the same document it gets
        // the ids of all current states.
        if (routing.OriginalInstanceID != GetInstanceGuid())
        {
            routing.ApplyIdFilter(new HashSet<long>());
        }
        else
        {
            var ids = new HashSet<long>();
            foreach (var state in states)
            {
                ids.Add(state.GetId());
            }
            routing.ApplyIdFilter(ids);
        }

        // Give pasted objects unique names
        foreach (var obj in routing.Objects)
        {
            // Only names that clash with an existing rack object are changed.
            if (FindObject(obj.GetKind(), obj.ReadName()) != null)
            {
                string baseName = StripTrailingNumber(obj.ReadName());
                int number = 1;
                if (string.IsNullOrWhiteSpace(baseName))
                    baseName = StringTable2.Get(-1952158354);

                string newName = string.Format(StringTable2.Get(-1952068751), baseName, number);
                // Each candidate is checked against the rack and against the other pasted objects,
                // so two pasted copies never end up with the same new name. Example: pasting
                // "Synth 3" when it exists tries base "Synth" with 1, then 2, until neither side
                // has the name.
                while (FindObject(obj.GetKind(), newName) != null || routing.FindObject(obj.GetKind(), newName) != null)
                {
                    number++;
                    newName = string.Format(StringTable2.Get(-1952068751), baseName, number);
                }

                routing.RouteToMatching(obj, newName);
            }
        }

        // All objects and source routes go in as one undoable insertion.
        var insert = new IndexedItemList(this, index, routing.Objects, routing.SourceRoutes);
        undoManager.ShowScreen(this, insert);
    }

    public static IEnumerable<RoutableObject> EnumerateItemsOf(ReversibleAction<RackDocument> action)
    {
        // Walks a possibly composite action and yields the objects of every insertion inside it.
        foreach (var insert in action.Flatten().OfType<IndexedItemList>())
        {
            foreach (var item in insert.GetEntries())
            {
                yield return item;
            }
        }
    }

    public static IEnumerable<RoutableObject> EnumerateItemsWith(ReversibleAction<RackDocument> action)
    {
        // Same walk as EnumerateItemsOf but over removal actions.
        foreach (var removal in action.Flatten().OfType<RouteCollection>())
        {
            foreach (var item in removal.GetEntries())
            {
                yield return item;
            }
        }
    }

    public void InsertItem(int index, RoutableObject item)
    {
        // A negative index appends, as in PasteItems.
        if (index < 0)
            index = GetObjects().Count;

        undoManager.ShowScreen(this, new IndexedItemList(this, index, Enumerable.Repeat(item, 1), null));
    }

    public void RemoveItems(IEnumerable<int> indices, bool removeAssignments)
    {
        if (removeAssignments)
        {
            // Assignments of removed objects and of their labelled routes are removed before the
            // removal action is pushed; indices is enumerated several times.
            EnumerableExtensions2.ForEach(indices.Select(i => GetObjects()[i]).OfType<IBindingSource>(), source => GetMidiAssignments().RemoveAssignments(source.GetStoredName()));
            EnumerableExtensions2.ForEach(indices.SelectMany(i => GetObjects()[i].GetRoutes()).Where(route => !string.IsNullOrEmpty(route.GetLabel())).OfType<IBindingSource>(), source => GetMidiAssignments().RemoveAssignments(source.GetStoredName()));
        }

        var removal = new RouteCollection(this, indices.Select(i => GetObjects()[i]), removeAssignments);
        undoManager.ShowScreen(this, removal);
    }

    public void MoveItem(int from, int to)
    {
        undoManager.ShowScreen(this, new ChannelSwapAction(from, to));
    }

    /// <summary>
    /// Rename a rack object
    /// </summary>
    /// <param name="item">The object to be renamed</param>
    /// <param name="newName">The new name</param>
    public void RenameItem(RoutableObject item, string newName)
    {
        if (item.ReadName() == newName)
            return;

        // Called before the rename action is pushed; unchanged names return early and push
        // nothing.
        EnsureUniqueKey(item.GetKind(), newName);
        undoManager.ShowScreen(this, new ScopeTransition(item, newName));
    }

    public void SetRouteLabel(Connection route, string label)
    {
        if (route.GetLabel() == label)
            return;

        // The assignment removal and the label change are grouped in one batch, so they show as a
        // single undo step.
        undoManager.BeginBatch(Localizer.Localize(StringTable2.Get(-1952158436)));
        if (string.IsNullOrEmpty(label))
            GetMidiAssignments().RemoveAssignments(((BindingSource)route).GetResolvedFrom().GetStoredName());
        undoManager.ShowScreen(this, new RenameAction(route, label));
        undoManager.EndBatch();
    }

    public void MoveRoute(RoutableObject item, Connection route, int index)
    {
        undoManager.ShowScreen(this, new InsertEntryAction(item, route, index));
    }

    public void RemoveRoute(Connection route)
    {
        // Assignments are removed before the removal action is pushed onto the undo stack.
        GetMidiAssignments().RemoveAssignments(((BindingSource)route).GetResolvedFrom().GetStoredName());
        undoManager.ShowScreen(this, new ListRemovalCommand(route));
    }

    public void SetRouteIndex(RoutableObject item, int from, int to)
    {
        undoManager.ShowScreen(this, new ListItemSwapAction(item, from, to));
    }

    [Configurable("midiAssignments", IsHidden = true, IsRequired = true)]
    public ItemList OldMidiAssignments
    {
        get { return midiAssignments; }
        // Always throws; only the getter is usable.
        set { throw new InvalidOperationException(); }
    }

    public ItemList GetMidiAssignments()
    {
        return midiAssignments;
    }

    [Configurable("bindings")]
    public IEnumerable<ParameterBinding> JsonBindings
    {
        get { return midiAssignments.GetBindings(); }
        // Reads and writes go straight through to the assignment list.
        set { midiAssignments.SetBindings(value); }
    }

    [Configurable("bindingGroups")]
    public IEnumerable<PlaylistItem> JsonBindingGroups
    {
        get { return midiAssignments.GetBindingGroups(); }
        set { midiAssignments.SetBindingGroups(value); }
    }

    public TriggerMappingCollection GetTriggers()
    {
        return triggers;
    }

    /// <summary>
    /// Send an event to this rack and all racks embedded in it
    /// </summary>
    public void PropagateMidiEvent(HashSet<RackDocument> visited, string name, int value1, int value2)
    {
        // The visited set stops nested racks that include each other from looping, and stops any
        // rack from getting the event twice.
        if (visited.Contains(this))
            return;

        visited.Add(this);
        midiAssignments.DispatchEvent(name, value1, value2);

        // Depth-first through every nested host with a loaded rack; hosts without one are skipped.
        foreach (var rack in NestedObjects.Select(host => host.GetLoadedRack()).Where(r => r != null))
        {
            rack.PropagateMidiEvent(visited, name, value1, value2);
        }
    }

    public virtual IEnumerable<IBindingSource> EnumerateInputs()
    {
        yield break;
    }

    public virtual IEnumerable<IBindingSource> EnumerateRoutes(bool all)
    {
        // Sources come in a fixed order: host plugins, this document's inputs, binding-source
        // objects, items routed by objects, then routes that have a label.
        foreach (var source in HostController.GetInstance().EnumeratePlugins())
            yield return source;

        foreach (var source in EnumerateInputs())
            yield return source;

        foreach (var source in GetObjects().OfType<IBindingSource>())
            yield return source;

        foreach (var obj in GetObjects())
        {
            foreach (var source in obj.GetRoutedItems(all))
                yield return source;
        }

        foreach (var route in GetObjects().SelectMany(o => o.GetRoutes()).Where(r => !string.IsNullOrEmpty(r.GetLabel())))
            yield return route;
    }

    public void HandleMidiInput(BindingSource source)
    {
        midiAssignments.AddSource(source);
    }

    public InputPorts GetFirstEntryPoint()
    {
        return GetObjects().OfType<InputPorts>().FirstOrDefault();
    }

    public OutputPortsBlock GetFirstOutput()
    {
        return GetObjects().OfType<OutputPortsBlock>().FirstOrDefault();
    }

    private IEnumerable<ILifecycle> GetLifecycleItems()
    {
        return GetObjects().OfType<ILifecycle>();
    }

    /// <summary>
    /// The lifecycle interface is passed on to every object in the rack that takes part in the
    /// lifecycle.
    /// </summary>
    void ILifecycle.WhenComplete(Action action)
    {
        EnumerableExtensions3.WhenAllComplete(GetLifecycleItems(), action);
    }

    void ILifecycle.Release()
    {
        EnumerableExtensions3.ReleaseAll(GetLifecycleItems());
    }

    void ILifecycle.Start()
    {
        EnumerableExtensions3.StartAll(GetLifecycleItems());
    }

    public object GetUserData()
    {
        return userData;
    }

    public void SetUserData(object value)
    {
        userData = value;
    }

    public bool ContainsRack(RackHost2 host)
    {
        foreach (var o in GetObjects().OfType<RackHost2>())
        {
            if (ItemRegistry.NamesEqual(GetFilePath(), host.RackFile))
                return true;

            if (o.IsSameHost(host))
                return true;
        }
        return false;
    }

    public bool ContainsRack(Rack rack)
    {
        // True as soon as any embedded host reports the same rack.
        foreach (var o in GetObjects().OfType<RackHost2>())
        {
            if (o.IsSameRack(rack))
                return true;
        }
        return false;
    }

    public RackHost2 FindRackByFile(string path)
    {
        // File names are compared with ItemRegistry.NamesEqual; returns null when no embedded host
        // uses the path.
        return GetEmbeddedObjects().FirstOrDefault(o => ItemRegistry.NamesEqual(o.RackFile, path));
    }

    public void LoadRackFile(string path)
    {
        RackHost2 last;
        Rack rack = null;
        try
        {
            var routing = new RackRouting();
            var files = new List<string>();
            // An ordered rack gathers files recursively through ToolRackCollector; other documents
            // use the single path.
            if (IsOrderedRack())
                ToolRackCollector.AddRackRecursive(path, files);
            else
                files.Add(path);

            last = null;
            // Files already embedded are skipped, and last ends up as the host for the final new
            // file.
            foreach (string file in files.Where(f => FindRackByFile(f) == null))
            {
                var host = new RackHost2();
                host.RackFile = file;
                host.SetName(Path.GetFileNameWithoutExtension(file));
                last = host;
                routing.Objects.Add(host);
            }

            if (last != null && IsOrderedRack())
            {
                try
                {
                    // The rack is acquired only long enough to build routes for the last host and
                    // is released in finally; a failure while attaching is swallowed, so the paste
                    // still happens, just without those routes.
                    rack = HostController.GetInstance().GetDocumentStore().AcquireItem<Rack>(path, null);
                    last.AttachRack(rack);
                    AddRoutesForItem(routing, last, true, true);
                    last.AttachRack(null);
                }
                catch
                {
                }
            }
            else if (last != null)
            {
                // Outside ordered racks the new host is added collapsed.
                last.SetExpanded(false);
            }

            PasteItems(routing, -1);

            // A loaded rack with states but no current state is switched to its first state with
            // restored values.
            if (last != null && last.GetLoadedRack() != null && last.GetLoadedRack().GetCurrentState() == null && last.GetLoadedRack().GetStates().Count > 0)
            {
                last.GetLoadedRack().ChangeState(last.GetLoadedRack().GetStates()[0], MakeCurrentFlags.SaveCurrentState | MakeCurrentFlags.NotifyHost | MakeCurrentFlags.UseRestoredValues);
            }
        }
        finally
        {
            if (rack != null)
                HostController.GetInstance().GetDocumentStore().ReleaseItem(rack, null);
        }
    }

    public void AddEmbeddedRack(Rack rack)
    {
        var routing = new RackRouting();
        int count = GetObjects().OfType<RackHost2>().Count();

        string name;
        // An unnamed rack gets a numbered table default; a named one keeps its name unless that
        // name is taken, in which case numbering starts one past the number of existing rack
        // hosts.
        if (string.IsNullOrEmpty(rack.GetNameOrFileName()))
            name = MakeUniqueName(RoutableObjectKind.RackHost, StringTable2.Get(-1952059743), count + 1, true);
        else
            name = MakeUniqueName(RoutableObjectKind.RackHost, rack.GetNameOrFileName(), count + 1, false);

        var host = new RackHost2();
        host.EmbeddedRack = rack;
        host.SetName(name);
        routing.Objects.Add(host);
        // The rack is loaded into the host before its routes are built, so AddRoutesForItem can
        // read its ports.
        host.LoadRack();

        AddRoutesForItem(routing, host, true, true);
        PasteItems(routing, -1);
    }

    /// <summary>
    /// Whether the current state of this rack is remembered per file
    /// </summary>
    /// <returns></returns>
    protected virtual bool ShouldPersistState()
    {
        // Off by default; when an override returns true, deactivation records the current state
        // name and RenameRack brings it back.
        return false;
    }

    /// <summary>
    /// Determine whether to wrap at the end of songs or racks states
    /// </summary>
    /// <returns></returns>
    public bool ShouldWrapStates()
    {
        // Racks use the host's rack wrap setting and every other document uses the song setting.
        if (this is Rack)
            return HostController.GetInstance().WrapAtEndOfRackStates;
        return HostController.GetInstance().WrapAtEndOfSongStates;
    }

    public T GetCustomData<T>(string name)
    {
        object value;
        // A missing key returns default(T); a stored value of another type makes the cast throw
        // InvalidCastException.
        if (!customData.TryGetValue(name, out value))
            return default(T);
        return (T)value;
    }

    public void SetCustomData(string name, object value)
    {
        customData[name] = value;
    }

    private void OnUndoTopChanged()
    {
        // Any change to the top of the undo stack marks the document modified, including undo and
        // redo.
        MarkModified(false, ModifySource.RackUndoManager);
    }

    private void OnUndoChanging()
    {
        RecordChange(StringTable2.Get(-1952158455));
    }
}
