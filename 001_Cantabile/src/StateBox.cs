/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// play state of the transport.
/// </summary>
internal sealed class StateBox<T>
{
    public StateBox(T state)
    {
        State = state;
    }

    public T State { get; }
}
