using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Web socket endpoint of the web server: each upgrade request gets a new session from
/// CreateInstance, which runs until the socket closes. Connected sessions are tracked.
/// </summary>
internal abstract class FactoryBase : HandlerBase, IAsyncHandler
{
    const int ReceiveBufferSize = 65536;

    readonly List<WebSocketSession> _sessions = new List<WebSocketSession>();

    protected abstract WebSocketSession CreateInstance();

    public async Task AcceptAsync(WebRequestContext context)
    {
        // Plain HTTP requests are left to later handlers
        if (!context.Request().IsWebSocketRequest)
            return;

        var session = CreateInstance();
        session.Initialize(this, context);
        try
        {
            await session.ReceiveLoopAsync();
        }
        finally
        {
            try
            {
                context.FinishResponse();
            }
            catch
            {
                // The connection is already gone
            }
        }
    }

    // Session connected
    internal void AddSession(WebSocketSession session)
    {
        lock (_sessions)
            _sessions.Add(session);
    }

    // Size of the receive buffer of a session
    internal int GetReceiveBufferSize()
    {
        return ReceiveBufferSize;
    }

    // Session disconnected
    internal void RemoveSession(WebSocketSession session)
    {
        lock (_sessions)
            _sessions.Remove(session);
    }
}
