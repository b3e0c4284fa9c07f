/*
 * Exposes one reflected method as a web route. The constructor reads the accepted HTTP methods and
 * a route key from the method's attributes. InvokeAsync matches a request against them and fills
 * the parameters from the context, environment values or the query string. It then calls the
 * method on the target, through the site's scheduler when required, and writes any returned value
 * before finishing the response. A request that does not match returns without touching the
 * response.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

sealed class ReflectedRoute : HandlerBase, IAsyncHandler
{
    public ReflectedRoute(Router router, MethodInfo methodInfo, object o)
    {
        _router = router;
        _methodInfo = methodInfo;
        _target = o;

        // Extract route tokens
        _httpMethods = methodInfo.GetCustomAttributes(typeof(LabelAttribute), false).Cast<LabelAttribute>().Select(x => x.GetLabel()).ToArray();
        if (_httpMethods.Length == 0)
            _httpMethods = new string[] { "GET" };

        // On UI thread?
        var runOnUIThreadAttr = methodInfo.GetCustomAttributes(typeof(SerializedNameAttribute), false).Cast<SerializedNameAttribute>().Single();
        _methodKey = runOnUIThreadAttr.GetName();
        _runOnUIThread = runOnUIThreadAttr.IsRequired;
    }

    public async Task InvokeAsync(WebRequestContext context)
    {
        // Check method and signature matches
        if (context.LastError != null)
            return;
        // HTTP methods are compared ignoring case, so "get" matches "GET".
        if (_httpMethods.Length > 0 && !_httpMethods.Contains(context.Request().HttpMethod, StringComparer.InvariantCultureIgnoreCase))
            return;

        // Check method name matches
        if (!context.TryRewrite(_methodKey))
            return;

        if (!context.IsRootPath())
            return;

        // Build args
        var parameters = _methodInfo.GetParameters();
        var args = new object[parameters.Length];
        for (int i=0; i<parameters.Length; i++)
        {
            var p = parameters[i];
            // Parameter sources are tried in this order: the context itself by type, then an
            // environment value by parameter name, then the first query-string value.
            if (p.ParameterType == typeof(WebRequestContext))
            {
                args[i] = context;
            }
            else if (context.Environment.Contains(p.Name))
            {
                args[i] = ConvertArg(p, context.Environment.Get<string>(p.Name));
            }
            else
            {
                var query = context.Request().QueryString.GetValues(p.Name);
                if (query != null && query.Length >= 1)
                {
                    args[i] = ConvertArg(p, query[0]);
                }
                else
                {
                    // A missing value becomes null for reference and nullable types; for any other
                    // value type the method is not called at all.
                    if (p.ParameterType.IsClass || Nullable.GetUnderlyingType(p.ParameterType) != null)
                        args[i] = null;
                    else
                        return;
                }
            }
        }

        // Call method
        var taskScheduler = GetScheduler(context);
        object result;
        if (taskScheduler != null)
        {
            // The invoke runs as a task on the scheduler and is awaited, so the method body runs
            // there and this handler continues after it.
            result = await Task.Factory.StartNew(() => _methodInfo.Invoke(_target, args), CancellationToken.None, TaskCreationOptions.None, taskScheduler);
        }
        else
        {
            result = _methodInfo.Invoke(_target, args);
        }

        // If it returns a task, wait for completion and re-result
        // in the result value.
        Task t = result as Task;
        if (t != null)
        {
            // Awaiting passes on any exception from the returned task. For Task<T> the result is
            // read by reflection because T is not known here, while a plain Task leaves no result.
            await t;
            result = null;
            if (_methodInfo.ReturnType.IsGenericType)
            {
                result = t.GetType().GetProperty(nameof(Task<object>.Result)).GetValue(t);
            }
        }

        // Did the method return a custom result?
        if (result != null)
        {
            if (result is string)
            {
                // Strings are written as text, and other non-null results go through
                // WriterExtensions.WriteLine.
                context.WriteText((string)result, StringTable2.Get(-1951956992));
            }
            else
            {
                WriterExtensions.WriteLine(context, result);
            }
        }

        // Stop processing
        context.FinishResponse();
    }

    protected TaskScheduler GetScheduler(WebRequestContext context)
    {
        // Null means the method is invoked directly on the current thread.
        if (!_runOnUIThread)
            return null;

        return context.Site().GetScheduler();
    }

    private object ConvertArg(ParameterInfo p, string value)
    {
        // Nullable parameters convert to their underlying type, so "5" for an int? becomes 5; text
        // that does not convert makes Convert.ChangeType throw.
        return Convert.ChangeType(value, Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType);
    }

    private Router _router;
    private MethodInfo _methodInfo;
    private object _target;
    private string _methodKey;
    private bool _runOnUIThread;
    private string[] _httpMethods;
}
