/*
 * Declares the per-object state store: snapshots keyed by a long state id, plus three sets of
 * behaviour flags (normal, external and reset) indexed by integer. The second block only adds
 * default members that forward to the first, so an implementer supplies the first block and
 * callers using either naming reach the same code.
 */
using System.Collections.Generic;

/// <summary>
/// Per-object store of state snapshots and of the behaviour flags that choose what a state
/// captures (normal, external and reset behaviours). Implemented by ObjectStateStore.
/// </summary>
public interface IStateManager
{
    void SaveObjectState(long stateId);
    /// <summary>
    /// When applyReset is omitted it defaults to false.
    /// </summary>
    void LoadState(long stateId, ValueSource app, bool applyReset = false);
    void RemoveState(long stateId);
    /// <summary>
    /// Keeps only the states whose ids are in the set; RenumberDependentObjects below forwards
    /// here.
    /// </summary>
    void RemoveStatesExcept(HashSet<long> excludedKeys);
    object ExportState(long stateId);
    void ImportState(long stateId, object value);
    void MergeStates(IEnumerable<long> stateIds, IEnumerable<int> behaviour);
    void SetBehaviourFlag(int index, bool state);
    bool GetBehaviourFlag(int index);
    void ClearBehaviours();
    void SetExternalBehaviourFlag(int index, bool state);
    bool GetExternalBehaviourFlag(int index);
    object ExportExternalState();
    bool GetResetBehaviourFlag(int index);
    void ApplyResetBehaviours(IEnumerable<int> indices);
    void RemoveResetBehaviours(IEnumerable<int> indices);
    void RegisterBehaviour();
    void UnregisterBehaviour();

    // The same operations under the names other callers use
    void SetCurrentStateId(long stateId) => SaveObjectState(stateId);
    object GetState(long stateId) => ExportState(stateId);
    void SetState(long stateId, object state) => ImportState(stateId, state);
    /// <summary>
    /// The flag aliases map one to one: IsVolatile and SetVolatile use the normal flags,
    /// IsExclusive and SetExclusive the external flags, and IsSkipped the reset flags.
    /// </summary>
    bool IsVolatile(int index) => GetBehaviourFlag(index);
    void SetVolatile(int index, bool state) => SetBehaviourFlag(index, state);
    bool IsExclusive(int index) => GetExternalBehaviourFlag(index);
    void SetExclusive(int index, bool state) => SetExternalBehaviourFlag(index, state);
    bool IsSkipped(int index) => GetResetBehaviourFlag(index);
    void UpdateStates(IEnumerable<long> stateIds, IEnumerable<int> behaviour) => MergeStates(stateIds, behaviour);
    void CaptureReset(IEnumerable<int> indices) => ApplyResetBehaviours(indices);
    void ClearReset(IEnumerable<int> indices) => RemoveResetBehaviours(indices);
    void SetDefaultBehaviour() => RegisterBehaviour();
    object CaptureState() => ExportExternalState();
    /// <summary>
    /// Unlike LoadState, this alias has no default for applyReset, so callers must pass it.
    /// </summary>
    void ApplyState(long stateId, ValueSource app, bool applyReset) => LoadState(stateId, app, applyReset);
    void SaveState(long stateId) => SaveObjectState(stateId);
    void DeleteState(long stateId) => RemoveState(stateId);
    void RenumberDependentObjects(HashSet<long> keptStateIds) => RemoveStatesExcept(keptStateIds);
}
