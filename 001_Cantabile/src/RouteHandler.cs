using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Web;

/// <summary>
/// Routes HTTP requests and session RPC calls to methods of a derived class, found by reflection.
/// RegisterHandlers collects every method carrying SerializedNameAttribute as a route pattern,
/// optionally limited to one verb by LabelAttribute. FindHandler picks the first entry whose verb
/// and pattern match and also returns the binding values taken from the path. BuildParameterArray
/// fills the method's parameters from those values, from the binding given at Initialize, and from
/// the request body. All handler calls and lifecycle hooks run through Dispatch on the network
/// server's task scheduler, so Initialize must run before any request is handled.
/// </summary>
public class RouteHandler
{
    /// <summary>
    /// Set in Initialize and cleared on detach. IsAttached reports on it, and PostMessage requires
    /// it.
    /// </summary>
    RequestRouter _service;
    /// <summary>
    /// Its Options are a fallback source for parameter values when the matched route's own binding
    /// lacks a name.
    /// </summary>
    BindingDescriptor _host;
    List<RouteInfo> _handlers;

    // Scheduler for calls that need to run on UI thread
    TaskScheduler _uiScheduler;

    // Session id (for notifications)
    public int SessionId;

    public RouteHandler()
    {
    }

    /// <summary>
    /// Handlers are registered before the scheduler is fetched, and every Dispatch call depends on
    /// that scheduler being set.
    /// </summary>
    internal virtual void Initialize(RequestRouter service, BindingDescriptor host)
    {
        _service = service;
        _host = host;
        RegisterHandlers();

        _uiScheduler = HostController.GetInstance().GetNetworkServer().GetTaskScheduler();
    }

    Task<object> Dispatch(Func<object> fn)
    {
        // The token is never cancelled, so the work always runs, on whatever thread the scheduler
        // chooses.
        return Task.Factory.StartNew(fn, new CancellationToken(), TaskCreationOptions.None, _uiScheduler);
    }

    Task Dispatch(Action fn)
    {
        return Task.Factory.StartNew(fn, new CancellationToken(), TaskCreationOptions.None, _uiScheduler);
    }

    /// <summary>
    /// Returns null when no handler was found. Each parameter is filled by name in this order: the
    /// matched route's values, the Initialize binding's values, then the named arguments. For
    /// example, Foo(int id, string name) with the route giving id "5" and a body of {name:"x"} gets
    /// 5 and "x".
    /// </summary>
    object[] BuildParameterArray(RouteInfo hi, BindingDescriptor host, Dictionary<string, object> args)
    {
        if (hi == null)
            return null;

        // Build parameter list
        var parameters = hi.Method.GetParameters();
        var arguments = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            if (host.Options.Contains(p.Name))
            {
                arguments[i] = BuildParameter(p, host.Options.Get<string>(p.Name));
            }
            else if (_host.Options.Contains(p.Name))
            {
                arguments[i] = BuildParameter(p, _host.Options.Get<string>(p.Name));
            }
            else if (args != null && args.ContainsKey(p.Name))
            {
                if (p.ParameterType == typeof(object))
                {
                    arguments[i] = args[p.Name];
                }
                else
                {
                    // The Nullable underlying type is used because Convert.ChangeType cannot
                    // target Nullable<T> itself. A JSON number bound to an int? parameter is
                    // therefore converted to int.
                    arguments[i] = Convert.ChangeType(args[p.Name], Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType);
                }
            }
            else if (args != null && p.ParameterType != typeof(object) && p.ParameterType.IsAssignableFrom(typeof(Dictionary<string, object>)))
            {
                // pass the named argument collection
                arguments[i] = args;
            }
            else if (p.HasDefaultValue)
            {
                arguments[i] = p.DefaultValue;
            }
            else
            {
                // A missing reference-type or nullable parameter gets null, while a missing plain
                // value type without a default fails the request with status 400.
                if (p.ParameterType.IsClass || Nullable.GetUnderlyingType(p.ParameterType) != null)
                {
                    arguments[i] = null;
                }
                else
                {
                    throw new HttpStatusException(400, $"Missing argument '{p.Name}' for method '{hi.Method.Name}' on controller '{hi.Method.DeclaringType.FullName}'");
                }
            }
        }

        return arguments;
    }

    // Async worker for handling a request
    public virtual async Task HandleRequestAsync(HttpServer server, HttpListenerContext context, string remotepath)
    {
        // Ensure remote path is set
        if (string.IsNullOrEmpty(remotepath))
            remotepath = "/";

        // Find handler method
        BindingDescriptor host;
        // The verb is lowercased, so a verb set by LabelAttribute matches only if it is written in
        // lowercase.
        var hi = FindHandler(context.Request.HttpMethod.ToLowerInvariant(), remotepath, out host);
        if (hi == null)
            throw new HttpStatusException(404, $"No handler defined for {context.Request.HttpMethod} '{remotepath}'");

        Dictionary<string, object> namedArgs = null;

        // Parse argument
        if (context.Request.HttpMethod.ToLowerInvariant() == "post" && context.Request.HasEntityBody)
        {
            // Get content type
            var ct = context.Request.ContentType.Split(';').Select(x => x.Trim()).ToArray();
            switch (ct[0])
            {
                case "application/json":
                case "text/json":
                    {
                        using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                        {
                            namedArgs = Serializer.Deserialize<Dictionary<string, object>>(await reader.ReadToEndAsync(), SerializeOptions.None);
                            break;
                        }
                    }

                case "application/x-www-form-urlencoded":
                    {
                        using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                        {
                            var body = await reader.ReadToEndAsync();
                            namedArgs = new Dictionary<string, object>();
                            // The body is decoded as a query string. A repeated key yields one
                            // comma-joined value from the collection's indexer.
                            var args = HttpUtility.ParseQueryString(body);
                            foreach (var k in args.AllKeys)
                                namedArgs[k] = args[k];

                            break;
                        }
                    }

                default:
                    throw new HttpStatusException(400, $"Unsupported post content type: {context.Request.ContentType}");
            }
        }

        // Build parameter list
        var arguments = BuildParameterArray(hi, host, namedArgs);

        // Execute the controller method
        var r = await Dispatch(() =>
        {
            // OnEnter and OnExit bracket the call on the scheduler thread, and OnExit runs even
            // when the method throws.
            OnEnter();
            try
            {
                return hi.Method.Invoke(this, arguments);
            }
            finally
            {
                OnExit();
            }
        });

        // Handle result
        context.Response.AddHeader("Access-Control-Allow-Origin", "*");
        context.Response.StatusCode = 200;
        // A null result, including the return of a void method, gives status 200 with an empty
        // body. Any other result is sent as UTF-8 JSON.
        if (r != null)
        {
            // Write response
            var responseBytes = Encoding.UTF8.GetBytes(Serializer.Serialize(r, SerializeOptions.None));
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = responseBytes.Length;
            await context.Response.OutputStream.WriteAsync(responseBytes, 0, responseBytes.Length);
        }
        else
        {
            context.Response.ContentLength64 = 0;
        }

        context.Response.Close();
    }

    // Handles a request arriving over the session connection
    public virtual async Task<object> InvokeAsync(RpcRequest request)
    {
        // Ensure endpoint is set
        if (string.IsNullOrEmpty(request.Endpoint))
            request.Endpoint = "/";

        // Session ending?
        if (request.Method == "detach")
        {
            await Dispatch(() =>
            {
                OnFinished();
            });
            // Clearing these after OnFinished runs makes IsAttached return false, so any later
            // PostMessage throws.
            SessionId = 0;
            _service = null;
            return null;
        }

        // Find handler method and build parameter list
        BindingDescriptor host;
        var hi = FindHandler(request.Method, request.Endpoint, out host);
        // Arguments are built before the handler is checked, and a null handler simply yields null
        // arguments.
        var arguments = BuildParameterArray(hi, host, request.Data);

        // Session starting?
        if (request.Method == "get")
        {
            // A new session id is taken from the router before the handler runs, so PostMessage
            // can work inside the handler.
            SessionId = _service.NextId();
            return await Dispatch(() =>
            {
                object result = null;
                OnBeforeInvoke();
                try
                {
                    if (hi != null)
                        result = hi.Method.Invoke(this, arguments);
                }
                catch
                {
                    // A failing start runs OnFinished before the exception propagates, so derived
                    // classes can clean up.
                    OnFinished();
                    throw;
                }
                return result;
            });
        }

        if (hi == null)
            throw new HttpStatusException(404, $"No handler defined for {request.Method} '{request.Endpoint}'");

        // Execute the controller method
        return await Dispatch(() =>
        {
            return hi.Method.Invoke(this, arguments);
        });
    }

    RouteInfo FindHandler(string method, string path, out BindingDescriptor host)
    {
        // The first registered entry whose verb and pattern both match wins. An entry with no verb
        // matches only "get" requests.
        foreach (var h in _handlers)
        {
            if (h.Verb == method || (h.Verb == "" && method == "get"))
            {
                host = RoutePatterns.MatchRoute(h.Pattern, path);
                if (host != null)
                    return h;
            }
        }

        host = null;
        return null;
    }

    protected bool IsAttached()
    {
        return _service != null;
    }

    /// <summary>
    /// Works only after a "get" has assigned a session id and before a detach. It sends the session
    /// id, name and arguments as one line on the session connection.
    /// </summary>
    protected void PostMessage(string name, object args)
    {
        if (SessionId == 0)
            throw new InvalidOperationException("ServicePort not set");
        if (_service == null)
            throw new InvalidOperationException("Notify host not set");

        var x = new Triple<int, string, object>(SessionId, name, args);

        WriterExtensions.WriteLine((WebSocketSession)_service, x);
    }

    public void StartInBackground()
    {
        // Queues OnFinished on the scheduler without waiting for it to run.
        Dispatch(() =>
        {
            OnFinished();
        });
    }

    public virtual void OnBeforeInvoke()
    {
    }

    public virtual void OnFinished()
    {
    }

    protected virtual void OnEnter()
    {

    }

    protected virtual void OnExit()
    {

    }


    void RegisterHandlers()
    {
        // Registration happens only once per instance, even if Initialize is called again.
        if (_handlers != null)
            return;
        
        _handlers = new List<RouteInfo>();

        // Walks from the runtime type up through each base class, stopping before RouteHandler so
        // its own methods are never registered.
        for (var type = GetType(); type != typeof(RouteHandler); type = type.BaseType)
        {
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy))
            {
                var attr = m.GetCustomAttribute<SerializedNameAttribute>();
                if (attr == null)
                    continue;

                var label = m.GetCustomAttribute<LabelAttribute>();
                var verb = label == null ? "" : label.GetLabel();
                _handlers.Add(new RouteInfo()
                {
                    Verb = verb,
                    Pattern = attr.GetName(),
                    Method = m,
                });
            }
        }
    }

    object BuildParameter(ParameterInfo p, string s)
    {
        // Converts a route string to the parameter type. For example, "5" becomes 5 for an int,
        // and non-numeric text fails inside Convert.ChangeType.
        return Convert.ChangeType(s, Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType);
    }

    private sealed class RouteInfo
    {
        public string Verb;
        public string Pattern;
        public MethodInfo Method;
    }
}
