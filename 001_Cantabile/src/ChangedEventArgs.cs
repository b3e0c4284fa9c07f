/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// an added, updated or current song and its index.
/// </summary>
internal sealed class ChangedEventArgs<T0, T1>
{
    public ChangedEventArgs(T0 index, T1 item)
    {
        Index = index;
        Item = item;
    }

    public T0 Index { get; }
    public T1 Item { get; }
}
