/// <summary>
/// Releases resources held by a state snapshot that is dropped.
/// </summary>
internal interface IStateDisposer<TState>
{
    void DisposeState(TState state);
}
