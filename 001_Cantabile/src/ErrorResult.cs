/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// the error reply to a request.
/// </summary>
internal sealed class ErrorResult<T0, T1, T2>
{
    public ErrorResult(T0 requestId, T1 code, T2 message)
    {
        RequestId = requestId;
        Code = code;
        Message = message;
    }

    public T0 RequestId { get; }
    public T1 Code { get; }
    public T2 Message { get; }
}
