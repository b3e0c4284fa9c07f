using System;
using System.Threading.Tasks;

/// <summary>
/// Passes an exception raised while handling a request on to a handler
/// </summary>
internal sealed class AsyncErrorHandler : AsyncHandlerBase, IAsyncHandler
{
    public AsyncErrorHandler(Action<WebRequestContext, Exception> handler)
    {
        _handler = handler;
    }

    Action<WebRequestContext, Exception> _handler;

    public async Task InvokeAsync(WebRequestContext context, Exception error)
    {
        // The handler runs synchronously; an exception it throws surfaces through the returned
        // task.
        _handler(context, error);
    }
}
