/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// index of a removed song, or of a state program.
/// </summary>
internal sealed class WrappedValue<T>
{
    public WrappedValue(T index)
    {
        Index = index;
    }

    public T Index { get; }
}
