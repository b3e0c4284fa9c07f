/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// a notification sent to a remote session.
/// </summary>
internal sealed class Triple<T0, T1, T2>
{
    public Triple(T0 sessionId, T1 message, T2 data)
    {
        SessionId = sessionId;
        Message = message;
        Data = data;
    }

    public T0 SessionId { get; }
    public T1 Message { get; }
    public T2 Data { get; }
}
