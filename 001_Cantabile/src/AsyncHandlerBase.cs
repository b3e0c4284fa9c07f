using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Tasks;

/// <summary>
/// Base of the web router's error handlers: InvokeAsync runs the public method of the concrete
/// class that takes the WebRequestContext and the Exception and returns a Task.
/// </summary>
internal abstract class AsyncHandlerBase
{
    static readonly ConcurrentDictionary<Type, MethodInfo> s_handlers = new ConcurrentDictionary<Type, MethodInfo>();

    public Task InvokeAsync(WebRequestContext context, Exception error)
    {
        var method = s_handlers.GetOrAdd(GetType(), t => HandlerBase.FindHandler(t, typeof(WebRequestContext), typeof(Exception)));
        return (Task)method.Invoke(this, new object[] { context, error });
    }
}
