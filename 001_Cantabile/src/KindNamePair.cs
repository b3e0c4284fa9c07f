/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// a set-list break.
/// </summary>
internal sealed class KindNamePair<T0, T1>
{
    public KindNamePair(T0 kind, T1 name)
    {
        Kind = kind;
        Name = name;
    }

    public T0 Kind { get; }
    public T1 Name { get; }
}
