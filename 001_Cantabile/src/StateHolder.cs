/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// name of the current state.
/// </summary>
internal sealed class StateHolder<T>
{
    public StateHolder(T state)
    {
        State = state;
    }

    public T State { get; }
}
