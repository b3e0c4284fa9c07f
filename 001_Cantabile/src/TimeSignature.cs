/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// time signature of the transport.
/// </summary>
internal sealed class TimeSignature<T0, T1>
{
    public TimeSignature(T0 numerator, T1 denominator)
    {
        Numerator = numerator;
        Denominator = denominator;
    }

    public T0 Numerator { get; }

    public T1 Denominator { get; }
}
