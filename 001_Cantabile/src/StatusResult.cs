/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// the reply to a request that created an endpoint (its id is the new endpoint's).
/// </summary>
internal sealed class StatusResult<T0, T1, T2, T3, T4>
{
    public StatusResult(T0 code, T1 message, T2 requestId, T3 endpointId, T4 result)
    {
        Code = code;
        Message = message;
        RequestId = requestId;
        EndpointId = endpointId;
        Result = result;
    }

    public T0 Code { get; }
    public T1 Message { get; }
    public T2 RequestId { get; }
    public T3 EndpointId { get; }
    public T4 Result { get; }
}
