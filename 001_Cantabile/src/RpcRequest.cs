/*
 * One RPC request: its id, endpoint name and id, method and named data, each tagged with a short
 * Configurable key.
 */
using System.Collections.Generic;

public sealed class RpcRequest
{
    [Configurable("rid")]
    public int RequestId;

    [Configurable("ep")]
    public string Endpoint;

    [Configurable("epid")]
    public int EndpointId;

    [Configurable("data")]
    public Dictionary<string, object> Data;

    [Configurable("method")]
    public string Method;
}
