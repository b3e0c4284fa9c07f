using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

/// <summary>
/// Base of the web router's request handlers. Each handler class declares one public method
/// taking the WebRequestContext and returning a Task (its name varies: HandleAsync, ServeAsync,
/// RunAsync...); HandleAsync finds that method on the concrete class and runs it.
/// </summary>
internal abstract class HandlerBase
{
    static readonly ConcurrentDictionary<Type, MethodInfo> s_handlers = new ConcurrentDictionary<Type, MethodInfo>();

    public Task HandleAsync(WebRequestContext context)
    {
        var method = s_handlers.GetOrAdd(GetType(), t => FindHandler(t, typeof(WebRequestContext)));
        return (Task)method.Invoke(this, new object[] { context });
    }

    /// <summary>
    /// The public instance method of type t (or of a base below the handler base classes) taking
    /// exactly the given parameter types and returning a Task.
    /// </summary>
    internal static MethodInfo FindHandler(Type t, params Type[] parameters)
    {
        for (var type = t; type != null && type != typeof(HandlerBase) && type != typeof(AsyncHandlerBase); type = type.BaseType)
        {
            var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => typeof(Task).IsAssignableFrom(m.ReturnType) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters));
            if (method != null)
                return method;
        }
        throw new InvalidOperationException(t.FullName + " has no request handler method");
    }
}
