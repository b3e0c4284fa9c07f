/*
 * Keeps saved states, keyed by id, for one wrapped stateful object and decides which parts of them
 * get applied. Three flag sets drive this: _behaviour for the stored states, _impBehaviour for a
 * state imported from a ValueSource, and _letBehaviour for a single reset state. LoadState layers
 * the stored, imported and reset states in that order and hands the result to the wrapper, which
 * does all the real saving, merging and loading. States that the store replaces or removes are
 * passed to the wrapper's disposer when it has one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal sealed class ObjectStateStore<TState> : NameIndex, IStateManager where TState : BehaviourSettings
{
    IStateful<TState> _wrapper;
    int _savedBehaviour;

    [Configurable("resetState")]
    TState _resetState;

    [Configurable("states")]
    Dictionary<long, TState> _states = new Dictionary<long, TState>();

    FlagSet _behaviour = new FlagSet();
    FlagSet _impBehaviour = new FlagSet();
    FlagSet _letBehaviour = new FlagSet();

    /// <summary>
    /// A behaviour stored under the object's kind name by RegisterBehaviour overrides
    /// defaultBehaviour, so stores created for one kind start from the last registered choice.
    /// savedBehaviour is stamped on the states this store saves.
    /// </summary>
    public ObjectStateStore(IStateful<TState> wrapper, int defaultBehaviour, int savedBehaviour)
    {
        if (NameIndex.NameToIdMap.TryGetValue(wrapper.ObjectKindName, out int sticky))
            defaultBehaviour = sticky;

        _wrapper = wrapper;
        _behaviour.SetExclusive(defaultBehaviour);
        _savedBehaviour = savedBehaviour;
    }

    // Set the states
    public void SetStates(Dictionary<long, TState> states)
    {
        _states = states;
    }

    public void SetBehaviour(int behaviour)
    {
        _behaviour.SetExclusive(behaviour);
    }

    public void SetBehaviourIndices(int[] indices)
    {
        _behaviour.LoadValues(indices);
    }

    public IEnumerable<TState> EnumerateStates()
    {
        return _states.Values;
    }

    /// <summary>
    /// This single int, produced by CombineUnflagged, and the index array below are two persisted
    /// forms of the same _behaviour set.
    /// </summary>
    [Configurable("behaviour")]
    private int behaviour
    {
        get => _behaviour.CombineUnflagged();
        set => _behaviour.SetExclusive(value);
    }

    [Configurable("indexedBehaviour")]
    private int[] indexedBehaviour
    {
        get => _behaviour.ToValueArray();
        set => _behaviour.LoadValues(value);
    }

    /// <summary>
    /// These are the same two persisted forms, applied to the external flag set.
    /// </summary>
    [Configurable("externalBehaviour")]
    private int externalBehaviour
    {
        get => _impBehaviour.CombineUnflagged();
        set => _impBehaviour.SetExclusive(value);
    }

    [Configurable("externalIndexedBehaviour")]
    private int[] ExternalBehaviourParams
    {
        get => _impBehaviour.ToValueArray();
        set => _impBehaviour.LoadValues(value);
    }

    /// <summary>
    /// Does nothing for null. When the wrapper doesn't implement IStateDisposer, states simply
    /// leave the dictionary without any disposal call.
    /// </summary>
    void DisposeState(TState state)
    {
        if (state == null)
            return;

        if (_wrapper is IStateDisposer<TState> disposer)
            disposer.DisposeState(state);
    }

    // Save current values as a state id
    public void SaveObjectState(long stateId)
    {
        // The old state is disposed before the new one is captured. The SavedBehaviour stamp lets
        // LoadState filter this state's flags later.
        if (_states.ContainsKey(stateId))
            DisposeState(_states[stateId]);

        var state = _wrapper.SaveState(_behaviour);
        if (state != null)
        {
            state.SavedBehaviour = _savedBehaviour;
            _states[stateId] = state;
        }
    }

    // Apply a state id
    public void LoadState(long stateId, ValueSource app, bool applyReset = false)
    {
        // The imported value may already be a TState or may need conversion. Either way, it then
        // passes through the wrapper's importer when one is present.
        var importedState = default(TState);
        object importedValue = app?.GetValue(_wrapper.GetPreferencesId());
        if (importedValue != null)
        {
            importedState = importedValue as TState;

            // Try the object importer
            if (importedState == null)
                importedState = Serializer.Convert<TState>(importedValue);

            if (_wrapper is IStateSerializer<TState> importer)
            {
                importedState = importer.ImportState(importedState);
            }
        }

        TState mergedState = default(TState);
        FlagSet mergedFlags = null;
        bool hasMerged = false;

        // The first non-null state is kept by reference. When a second state arrives, the first is
        // cloned before anything is merged into it, so the stored, imported and reset originals
        // are not changed. For example, loading a stored state plus an imported one yields one
        // clone with the imported state applied on top under its filtered flags.
        void Merge(TState state, FlagSet behaviour)
        {
            if (state == null)
                return;

            var stateFlags = behaviour.FilterByMask(state.SavedBehaviour);
            if (mergedState == null)
            {
                // First state
                mergedState = state;
                mergedFlags = stateFlags;
                return;
            }

            // Will need cloning by the time we've finished
            if (!hasMerged)
            {
                mergedState = Serializer.Clone(mergedState);
                hasMerged = true;
            }

            // Apply on top of existing states
            _wrapper.MergeStates(mergedState, state, stateFlags);
            mergedFlags.Merge(stateFlags);
        }

        // Load the states and/or reset
        if (stateId != 0)
        {
            // An id of 0 skips stored states entirely. An unknown id gets a state from
            // CreateMissingState, which is added to the dictionary even when it is null, so later
            // lookups find the entry.
            if (!_states.TryGetValue(stateId, out TState found))
            {
                found = _wrapper.CreateMissingState();
                _states.Add(stateId, found);
            }

            // Missing states
            if (found != null)
            {
                Merge(found, _behaviour);
            }
        }

        if (importedState != null)
        {
            Merge(importedState, _impBehaviour);
        }


        // The reset state is applied last, only when the caller asks for it, and under the reset
        // flags.
        if (applyReset && _resetState != null)
        {
            Merge(_resetState, _letBehaviour);
        }

        // Load merged state
        if (mergedState != null)
        {
            _wrapper.LoadState(mergedState, mergedFlags);
        }

        // The imported state is disposed after the wrapper has loaded, including when it was
        // itself the merged state passed to the wrapper.
        if (importedState != null)
            DisposeState(importedState);
    }

    public void RemoveState(long stateId)
    {
        if (_states.ContainsKey(stateId))
        {
            DisposeState(_states[stateId]);
            _states.Remove(stateId);
        }
    }

    public void RemoveStatesExcept(HashSet<long> excludedKeys)
    {
        // The keys are copied with ToList first, because removing from the dictionary while
        // enumerating its Keys would throw.
        foreach (var stateId in _states.Keys.Where(x => !excludedKeys.Contains(x)).ToList())
        {
            DisposeState(_states[stateId]);
            _states.Remove(stateId);
        }
    }

    /// <summary>
    /// Returns the exporter's form when the wrapper has an exporter and a clone otherwise, so
    /// callers never receive the stored instance.
    /// </summary>
    public object ExportState(long stateId)
    {
        if (!_states.ContainsKey(stateId))
            return null;

        if (_wrapper is IStateSerializer<TState> exporter)
            return exporter.ExportState(_states[stateId]);

        return Serializer.Clone(_states[stateId]);
    }

    /// <summary>
    /// A value that isn't a TState throws InvalidCastException. Any existing state for the id is
    /// disposed before it is replaced.
    /// </summary>
    public void ImportState(long stateId, object value)
    {
        if (value == null)
            return;

        TState state;
        if (_wrapper is IStateSerializer<TState> importer)
            state = importer.ImportState((TState)value);
        else
            state = Serializer.Clone((TState)value);

        RemoveState(stateId);
        _states[stateId] = state;
    }

    /// <summary>
    /// Captures the current values once under the given flags and merges that snapshot into each
    /// listed id, creating any that are missing. The snapshot is disposed in the finally block even
    /// if a merge throws.
    /// </summary>
    public void MergeStates(IEnumerable<long> stateIds, IEnumerable<int> behaviour)
    {
        var mergeBehaviour = new FlagSet(behaviour);
        var mergeState = _wrapper.SaveState(mergeBehaviour);
        try
        {
            foreach (var stateId in stateIds)
            {
                // Get the state
                if (!_states.TryGetValue(stateId, out TState state))
                {
                    state = _wrapper.CreateMissingState();
                    _states.Add(stateId, state);
                }

                // Merge
                _wrapper.MergeStates(state, mergeState, mergeBehaviour);
            }
        }
        finally
        {
            DisposeState(mergeState);
        }
    }

    public void SetBehaviourFlag(int index, bool state)
    {
        // GetBehaviourFlag reports false for indexes in the reset set, so setting false on such an
        // index returns here without touching _behaviour.
        if (GetBehaviourFlag(index) == state)
            return;
        _behaviour.SetFlag(index, state);
        _wrapper.SetModified(false);
    }

    public bool GetBehaviourFlag(int index)
    {
        // Reset flags take precedence over both normal and external flags.
        if (GetResetBehaviourFlag(index))
            return false;
        return _behaviour.Contains(index);
    }

    public void ClearBehaviours()
    {
        _behaviour.LoadValues(null);
        _impBehaviour.LoadValues(null);
        _letBehaviour.LoadValues(null);
    }


    /// <summary>
    /// Works like SetBehaviourFlag but for the external set, so it also returns early for indexes
    /// in the reset set.
    /// </summary>
    public void SetExternalBehaviourFlag(int index, bool state)
    {
        if (GetExternalBehaviourFlag(index) == state)
            return;
        _impBehaviour.SetFlag(index, state);
        _wrapper.SetModified(true);
    }

    public bool GetExternalBehaviourFlag(int index)
    {
        if (GetResetBehaviourFlag(index))
            return false;
        return _impBehaviour.Contains(index);
    }

    // Save the state
    public object ExportExternalState()
    {
        // Returns null when no external flags are set or when the wrapper saves nothing. Otherwise
        // it returns the stamped state, in exporter form when an exporter exists.
        if (_impBehaviour.IsEmpty())
            return null;

        var state = _wrapper.SaveState(_impBehaviour);
        if (state == null)
            return null;
        state.SavedBehaviour = _savedBehaviour;
        if (_wrapper is IStateSerializer<TState> exporter)
            return exporter.ExportState(state);
        else
            return state;
    }

    [Configurable("resetBehaviour")]
    private int resetBehaviour
    {
        get => _letBehaviour.CombineUnflagged();
        set => _letBehaviour.SetExclusive(value);
    }

    [Configurable("resetIndexedBehaviour")]
    public int[] ResetBehaviourParams
    {
        get => _letBehaviour.ToValueArray();
        set => _letBehaviour.LoadValues(value);
    }

    public bool GetResetBehaviourFlag(int index)
    {
        return _letBehaviour.Contains(index);
    }

    /// <summary>
    /// Adds the indexes to the reset set and snapshots current values for just those indexes. The
    /// first call keeps the snapshot as _resetState; later calls merge it into the existing state
    /// and dispose the temporary one.
    /// </summary>
    public void ApplyResetBehaviours(IEnumerable<int> indices)
    {
        _letBehaviour.AddAll(indices);

        var newRef = new FlagSet(indices);
        if (_resetState == null)
        {
            _resetState = _wrapper.SaveState(newRef);
            if (_resetState != null)
                _resetState.SavedBehaviour = _savedBehaviour;
        }
        else
        {
            // Merge states
            var newState = _wrapper.SaveState(newRef);
            _wrapper.MergeStates(_resetState, newState, newRef);
            DisposeState(newState);
        }
        _wrapper.SetModified(true);
    }

    /// <summary>
    /// Values captured for removed indexes stay in _resetState until the reset set is empty. At
    /// that point the state is disposed and cleared.
    /// </summary>
    public void RemoveResetBehaviours(IEnumerable<int> indices)
    {
        _letBehaviour.RemoveAll(indices);
        _wrapper.SetModified(true);
        if (_letBehaviour.IsEmpty())
        {
            DisposeState(_resetState);
            _resetState = default(TState);
        }
    }

    /// <summary>
    /// Publishes the current behaviour under the object's kind name, so stores constructed later
    /// for that kind start with it.
    /// </summary>
    public void RegisterBehaviour()
    {
        NameIndex.NameToIdMap[_wrapper.ObjectKindName] = _behaviour.CombineUnflagged();
    }

    public void UnregisterBehaviour()
    {
        NameIndex.NameToIdMap.Remove(_wrapper.ObjectKindName);
    }
}
