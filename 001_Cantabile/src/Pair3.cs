/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// the current song when there is none (-1, null).
/// </summary>
internal sealed class Pair3<T0, T1>
{
    public Pair3(T0 index, T1 item)
    {
        Index = index;
        Item = item;
    }

    public T0 Index { get; }
    public T1 Item { get; }
}
