/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// a set list with its entries.
/// </summary>
internal sealed class Quadruple2<T0, T1, T2, T3>
{
    public Quadruple2(T0 name, T1 preload, T2 current, T3 items)
    {
        Name = name;
        Preload = preload;
        Current = current;
        Items = items;
    }

    public T0 Name { get; }
    public T1 Preload { get; }
    public T2 Current { get; }
    public T3 Items { get; }
}
