/*
 * Wraps one HttpListener request together with its server and a rewritable path, and offers
 * helpers that send a body or a redirect. TryRewrite maps CurrentPath through the route table and
 * can layer route options onto Environment, and SaveState and RestoreState let a caller undo that.
 * Every write or redirect closes the response, and IsClosed reports whether that has happened.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

internal sealed class WebRequestContext
{
    private HttpServer _site;
    private HttpListenerContext _httpContext;
    /// <summary>
    /// Redirect clears this field, and nothing else in this class sets it.
    /// </summary>
    public Exception LastError;
    public string CurrentPath;
    /// <summary>
    /// Keeps the path as received, while CurrentPath is changed by TryRewrite and RestoreState.
    /// </summary>
    public string OriginalPath;
    private bool _responseComplete;
    public PropertyBag2 LocalVars = new PropertyBag2();
    public PropertyBag2 Environment = new PropertyBag2();

    public WebRequestContext(HttpServer site, HttpListenerContext context)
    {
        SetSite(site);
        SetHttpContext(context);

        // Both paths start from the URL's local path, which excludes the query string.
        CurrentPath = context.Request.Url.LocalPath;
        OriginalPath = context.Request.Url.LocalPath;
    }

    public HttpServer Site()
    {
        return _site;
    }

    private void SetSite(HttpServer site)
    {
        _site = site;
    }

    public HttpListenerContext GetHttpContext()
    {
        return _httpContext;
    }

    private void SetHttpContext(HttpListenerContext context)
    {
        _httpContext = context;
    }

    public HttpListenerResponse Response()
    {
        return GetHttpContext().Response;
    }

    public HttpListenerRequest Request()
    {
        return GetHttpContext().Request;
    }

    /// <summary>
    /// Captures only Environment and CurrentPath, by reference.
    /// </summary>
    internal object SaveState()
    {
        return new WebRequestState
        {
            environment = Environment,
            localPath = CurrentPath,
        };
    }

    internal void RestoreState(object state)
    {
        var saved = (WebRequestState)state;
        Environment = saved.environment;
        CurrentPath = saved.localPath;
    }

    // Rewrite the current path using the route table
    public bool TryRewrite(string url)
    {
        // A null route means nothing matched, and the context is left unchanged.
        BindingDescriptor route = RoutePatterns.MatchRoute(url, CurrentPath);
        if (route == null)
            return false;

        if (!route.Options.IsEmpty())
        {
            // The merge goes into a new bag built from the current one, so a bag captured earlier
            // by SaveState is not the object merged into.
            Environment = new PropertyBag2(Environment);
            Environment.MergeFrom(route.Options);
        }

        CurrentPath = route.Tag;

        return true;
    }

    public bool IsRootPath()
    {
        return string.IsNullOrEmpty(CurrentPath) || CurrentPath == StringTable2.cca(-1952080644);
    }

    // Send raw data as response
    public void WriteBytes(byte[] data, string mimeType)
    {
        // Status 200 and the exact length are set before writing. FinishResponse then closes the
        // response, so nothing more can be sent afterwards.
        Response().StatusCode = 200;
        Response().ContentType = mimeType;
        Response().ContentLength64 = data.Length;
        Response().OutputStream.Write(data, 0, data.Length);
        FinishResponse();
    }

    public async Task WriteBytesAsync(byte[] data, string mimeType)
    {
        Response().StatusCode = 200;
        Response().ContentType = mimeType;
        Response().ContentLength64 = data.Length;
        await Response().OutputStream.WriteAsync(data, 0, data.Length);
        FinishResponse();
    }

    // Send text as response
    public void WriteText(string text, string mimeType, Encoding encoding)
    {
        // The same encoding is set on the response and used to make the bytes, so the header and
        // the body agree.
        Response().ContentEncoding = encoding;
        WriteBytes(encoding.GetBytes(text), mimeType);
    }

    public Task WriteTextAsync(string text, string mimeType, Encoding encoding)
    {
        Response().ContentEncoding = encoding;
        return WriteBytesAsync(encoding.GetBytes(text), mimeType);
    }

    public void WriteText(string text, string mimeType)
    {
        // UTF-8 is the default encoding for both text helpers.
        WriteText(text, mimeType, Encoding.UTF8);
    }

    public Task WriteTextAsync(string text, string mimeType)
    {
        return WriteTextAsync(text, mimeType, Encoding.UTF8);
    }

    // Redirect to a different location.  If includeQueryString is true, the query string
    // we were called with is appended to the new URL.
    public void Redirect(string url, bool includeQueryString)
    {
        // A closed response cannot take new headers, so a second redirect, or a redirect after a
        // write, throws.
        if (IsClosed())
            throw new InvalidOperationException("Response is already complete");

        if (includeQueryString && !string.IsNullOrEmpty(Request().Url.Query))
        {
            // Uri.Query keeps its leading '?', so for a request with ?a=1 a url of /home becomes
            // /home?a=1.
            url = url + Request().Url.Query;
        }

        LastError = null;
        Response().RedirectLocation = url;
        Response().StatusCode = 301;
        Response().StatusDescription = "Moved Permanently";
        FinishResponse();
    }

    public bool IsClosed()
    {
        return _responseComplete;
    }

    // Complete the request
    public void FinishResponse()
    {
        // The response is marked complete before it is closed, so IsClosed returns true from here
        // on.
        _responseComplete = true;
        Response().Close();
    }

    private sealed class WebRequestState
    {
        public PropertyBag2 environment;
        public string localPath;
    }
}
