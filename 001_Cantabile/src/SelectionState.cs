/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// a document's name, its current state index and its states.
/// </summary>
internal sealed class SelectionState<T0, T1, T2>
{
    public SelectionState(T0 name, T1 current, T2 items)
    {
        Name = name;
        Current = current;
        Items = items;
    }

    public T0 Name { get; }
    public T1 Current { get; }
    public T2 Items { get; }
}
