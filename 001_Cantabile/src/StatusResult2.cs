/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// an error that belongs to no request.
/// </summary>
internal sealed class StatusResult2<T0, T1>
{
    public StatusResult2(T0 code, T1 message)
    {
        Code = code;
        Message = message;
    }

    public T0 Code { get; }
    public T1 Message { get; }
}
