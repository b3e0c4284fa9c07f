/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// the index of the current song and all set-list entries.
/// </summary>
internal sealed class KeyedItems<T0, T1>
{
    public KeyedItems(T0 current, T1 items)
    {
        Current = current;
        Items = items;
    }

    public T0 Current { get; }
    public T1 Items { get; }
}
