/*
 * Serves one route of a web server. HandleAsync passes silently over a request that already
 * carries an error, whose HTTP method differs case-insensitively from the configured one, whose
 * path does not rewrite against this route, or that is not at the root once rewritten. Otherwise
 * it runs either the synchronous action or the async task, optionally on the site's scheduler, and
 * then finishes the response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

sealed class RouteHandler2 : HandlerBase, IAsyncHandler
{
    string path;
    string httpMethod;
    Action<WebRequestContext> immediateAction;
    Func<WebRequestContext, Task> task;
    public bool runInBackground;

    public RouteHandler2(string path, string httpMethod, Action<WebRequestContext> action, bool runInBackground = false)
    {
        this.path = path;
        this.httpMethod = httpMethod;
        immediateAction = action;
        this.runInBackground = runInBackground;
    }

    public RouteHandler2(string path, string httpMethod, Func<WebRequestContext, Task> action, bool runInBackground = false)
    {
        this.path = path;
        this.httpMethod = httpMethod;
        task = action;
        this.runInBackground = runInBackground;
    }

    public async Task HandleAsync(WebRequestContext request)
    {
        if (request.LastError != null)
            return;

        // A null httpMethod matches every method.
        if (httpMethod != null && string.Compare(httpMethod, request.Request().HttpMethod, true) != 0)
            return;

        if (!request.TryRewrite(path))
            return;

        if (!request.IsRootPath())
            return;

        // Each constructor sets exactly one of immediateAction and task, so this branch picks
        // whichever was supplied.
        if (immediateAction != null)
        {
            if (runInBackground)
            {
                await Task.Factory.StartNew(() => immediateAction(request), CancellationToken.None, TaskCreationOptions.None, request.Site().GetScheduler());
            }
            else
            {
                immediateAction(request);
            }
        }
        else
        {
            if (runInBackground)
            {
                // StartNew with an async lambda yields a task of a task; Unwrap makes the await
                // wait for the handler to finish, not just to start.
                await Task.Factory.StartNew(async () => await task(request), CancellationToken.None, TaskCreationOptions.None, request.Site().GetScheduler()).Unwrap();
            }
            else
            {
                await task(request);
            }
        }

        // Reached only after the handler completes; an exception from it propagates out before the
        // response is finished.
        request.FinishResponse();
    }
}
