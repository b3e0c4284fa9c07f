/// <summary>
/// The object side of ObjectStateStore: captures, applies and merges state snapshots of type
/// TState, restricted to the behaviour flags given.
/// </summary>
internal interface IStateful<TState>
{
    // Key under which the default behaviour of this kind of object is registered
    string ObjectKindName { get; }

    TState SaveState(FlagSet flags);
    TState CreateMissingState();
    void LoadState(TState state, FlagSet flags);
    void MergeStates(TState target, TState source, FlagSet flags);
    void SetModified(bool modified);

    // Key of this object's values in an imported ValueSource: the key RackDocument.CaptureStates uses
    string GetPreferencesId() => (this as IStatefulObject)?.GetTitle();
}
