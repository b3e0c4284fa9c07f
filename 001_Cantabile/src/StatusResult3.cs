/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// the reply to a request.
/// </summary>
internal sealed class StatusResult3<T0, T1, T2, T3>
{
    public StatusResult3(T0 code, T1 message, T2 requestId, T3 result)
    {
        Code = code;
        Message = message;
        RequestId = requestId;
        Result = result;
    }

    public T0 Code { get; }
    public T1 Message { get; }
    public T2 RequestId { get; }
    public T3 Result { get; }
}
