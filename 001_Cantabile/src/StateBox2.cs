/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// whether the audio engine is running.
/// </summary>
internal sealed class StateBox2<T>
{
    public StateBox2(T active)
    {
        Active = active;
    }

    public T Active { get; }
}
