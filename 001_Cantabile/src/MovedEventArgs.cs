/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// a song moved from one index to another.
/// </summary>
internal sealed class MovedEventArgs<T0, T1>
{
    public MovedEventArgs(T0 from, T1 to)
    {
        From = from;
        To = to;
    }

    public T0 From { get; }
    public T1 To { get; }
}
