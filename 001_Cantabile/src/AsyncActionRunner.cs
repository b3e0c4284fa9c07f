using System;
using System.Threading.Tasks;

/// <summary>
/// Wraps a synchronous action as an asynchronous request handler
/// </summary>
internal sealed class AsyncActionRunner : HandlerBase, IAsyncHandler
{
    private Action<WebRequestContext> _action;

    public AsyncActionRunner(Action<WebRequestContext> action)
    {
        _action = action;
    }

    /// <summary>
    /// The action runs synchronously on the calling thread, and the returned task is already
    /// complete when it finishes.
    /// </summary>
    public async Task RunAsync(WebRequestContext context)
    {
        _action(context);
    }
}
