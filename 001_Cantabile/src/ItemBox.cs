/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// a list of entries (null when there is none).
/// </summary>
internal sealed class ItemBox<T>
{
    public ItemBox(T items)
    {
        Items = items;
    }

    public T Items { get; }
}
