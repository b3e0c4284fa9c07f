/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// display name of a set list or song.
/// </summary>
internal sealed class SingleValueKey<T>
{
    public SingleValueKey(T name)
    {
        Name = name;
    }

    public T Name { get; }
}
