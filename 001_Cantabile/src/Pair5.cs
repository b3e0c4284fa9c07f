/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// index of the current state and the number of states.
/// </summary>
internal sealed class Pair5<T0, T1>
{
    public Pair5(T0 index, T1 count)
    {
        Index = index;
        Count = count;
    }

    public T0 Index { get; }
    public T1 Count { get; }
}
