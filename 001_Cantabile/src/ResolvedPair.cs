/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// the latest text of a watched pattern.
/// </summary>
internal sealed class ResolvedPair<T0, T1>
{
    public ResolvedPair(T0 id, T1 value)
    {
        Id = id;
        Value = value;
    }

    public T0 Id { get; }
    public T1 Value { get; }
}
