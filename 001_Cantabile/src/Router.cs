/*
 * Passes a web request through an ordered list of handlers. HandleAsync first checks Host and
 * Prefix, cutting the prefix off the current path so nested routers see paths relative to where
 * they are mounted. It then runs each handler in turn until the context closes, switching to error
 * handlers once any handler has thrown. Map wraps a handler in a sub-router that carries its
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

sealed class Router : HandlerBase, IAsyncHandler
{
    public string Host;
    public string Prefix;
    List<IAsyncHandler> Handlers = new List<IAsyncHandler>();

    public Router()
    {
    }

    /// <summary>
    /// Registers one ReflectedRoute for each public method of target marked with
    /// SerializedNameAttribute, and throws if there are none.
    /// </summary>
    public Router(object target)
    {
        bool foundAttribute = false;
        foreach (var mi in target.GetType().GetMethods())
        {
            if (mi.GetCustomAttributes(typeof(SerializedNameAttribute), false).Any())
            {
                Use(new ReflectedRoute(this, mi, target));
                foundAttribute = true;
            }
        }

        if (!foundAttribute)
        {
            throw new InvalidOperationException(StringTable2.Get(-1951947597) + target.GetType().FullName + StringTable2.Get(-1951947445));
        }

    }

    public async Task HandleAsync(WebRequestContext rc)
    {
        // Only match if host matches and prefix matches (if specified)
        if (Host != null && !rc.TryRewrite(Host))
            return;

        if (Prefix != null)
        {
            // Prefix ends with the string Map requires, so a request for the prefix minus its last
            // character is redirected to the same path with that string appended.
            if (rc.CurrentPath == Prefix.Substring(0, Prefix.Length - 1))
            {
                rc.Redirect(rc.OriginalPath + StringTable2.Get(-1952080644), true);
                return;
            }

            if (!rc.CurrentPath.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                return;

            // Keeps the prefix's last character at the start of the remaining path.
            rc.CurrentPath = rc.CurrentPath.Substring(Prefix.Length - 1);
        }

        // Saved once and restored after every handler, so path rewrites made by one handler do not
        // carry over to the next.
        var save = rc.SaveState();

        for (int i = 0; i < Handlers.Count && !rc.IsClosed(); i++)
        {
            try
            {
                // Without an error only HandlerBase handlers run, including sub-routers, since
                // Router derives from it; after an error only AsyncHandlerBase handlers run. Other
                // handler kinds are skipped.
                if (rc.LastError == null)
                {
                    if (Handlers[i] is HandlerBase rh)
                        await rh.HandleAsync(rc);
                }
                else
                {
                    if (Handlers[i] is AsyncHandlerBase eh)
                        await eh.InvokeAsync(rc, rc.LastError);
                }
            }
            catch (Exception x)
            {
                // An exception thrown by an error handler replaces LastError, so later error
                // handlers receive the newer one.
                rc.LastError = x;
            }
            finally
            {
                rc.RestoreState(save);
            }
        }
    }

    public async Task HandleAsync(HttpServer server, HttpListenerContext listenerContext)
    {
        await HandleAsync(new WebRequestContext(server, listenerContext));
    }

    // Add a route
    public void Use(IAsyncHandler handler)
    {
        Handlers.Add(handler);
    }

    // Add a function route
    public void Use(Action<WebRequestContext> func)
    {
        Use(new AsyncActionRunner(func));
    }

    // Add an error function route
    public void Use(Action<WebRequestContext, Exception> func)
    {
        Use(new AsyncErrorHandler(func));
    }

    // Add a sub-router
    public void Map(string path, IAsyncHandler web)
    {
        // Rejects any path that does not both begin and end with the same separator string.
        if (!path.EndsWith(StringTable2.Get(-1952080644)))
        {
            throw new ArgumentException(StringTable2.Get(-1951947413));
        }
        if (!path.StartsWith(StringTable2.Get(-1952080644)))
        {
            throw new ArgumentException(StringTable2.Get(-1951947468));
        }

        // Make sure a sub-router
        var router = web as Router;
        // A handler that is not a Router is wrapped so that Prefix can be attached. A Router
        // passed in has its own Prefix overwritten.
        if (router == null)
        {
            router = new Router();
            router.Use(web);
        }

        router.Prefix = path;

        Use(router);
    }

    public static void ThrowNotFound(WebRequestContext rc)
    {
        throw new HttpStatusException(404, StringTable2.Get(-1951947325));
    }

    public static void WriteErrorResponse(WebRequestContext rc, Exception x)
    {
        if (x is HttpStatusException httpex)
            rc.Response().StatusCode = httpex.GetErrorCode();
        else
            rc.Response().StatusCode = 500;
        // Line breaks are replaced because the status description must be a single line.
        rc.Response().StatusDescription = x.Message.Replace('\r', ' ').Replace('\n', ' ');

        // Disposing the writer also closes the response output stream before FinishResponse is
        // called.
        using (var writer = new StreamWriter(rc.Response().OutputStream))
        {
            writer.WriteLine(StringTable2.Get(-1951947277), x.Message);
            writer.WriteLine(StringTable2.Get(-1951947364), x.ToString());
        }

        rc.FinishResponse();
    }

}
