/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// play state, time signature and tempo of the transport.
/// </summary>
internal sealed class SongStateSnapshot<T0, T1, T2, T3>
{
    public SongStateSnapshot(T0 state, T1 numerator, T2 denominator, T3 tempo)
    {
        State = state;
        Numerator = numerator;
        Denominator = denominator;
        Tempo = tempo;
    }

    public T0 State { get; }

    public T1 Numerator { get; }

    public T2 Denominator { get; }

    public T3 Tempo { get; }
}
