/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// index of the current song or state.
/// </summary>
internal sealed class ValueHolder2<T>
{
    public ValueHolder2(T current)
    {
        Current = current;
    }

    public T Current { get; }
}
