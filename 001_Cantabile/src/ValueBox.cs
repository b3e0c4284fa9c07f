/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// tempo of the transport.
/// </summary>
internal sealed class ValueBox<T>
{
    public ValueBox(T tempo)
    {
        Tempo = tempo;
    }

    public T Tempo { get; }
}
