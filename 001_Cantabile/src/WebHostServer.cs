/*
 * Runs the embedded HTTP server. The constructor registers typed route handlers by path pattern,
 * and Start builds a fallback router for static resources and then opens the listener on the
 * configured prefixes. Each request is matched against the registered routes first, with a fresh
 * handler per request, and anything unmatched goes to the router. Start and Stop can be called
 * repeatedly; the router and server are rebuilt only when no server exists and the enabled setting
 * is on.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

public sealed class WebHostServer
{
    public static WebHostServer Instance;

    private bool _active;
    private bool _enabled;
    private HttpServer _server;
    private HostController _host;
    private Router _router;
    private string[] _prefixes = new string[] { StringTable2.Get(-1952126636) };
    private List<RouteEntry> _routes = new List<RouteEntry>();

    public WebHostServer(HostController host)
    {
        // The most recently constructed server becomes the shared instance.
        Instance = this;

        _host = host;

        // Sets the static default formatter so written values are serialized with the project
        // serializer.
        WriterExtensions.defaultFormatter = value => Serializer.Serialize(value, SerializeOptions.None);

        // Order matters, because FindRoute returns the first pattern that matches.
        RegisterRoute<KeyRangeMapPublisher>(StringTable2.Get(-1952126654));
        RegisterRoute<PlaybackRouteHandler>(StringTable2.Get(-1952126615));
        RegisterRoute<BindingPanel>(StringTable2.Get(-1952126694));
        RegisterRoute<ViewRouteHandler>(StringTable2.Get(-1952126719));
        RegisterRoute<PathWatchService>(StringTable2.Get(-1952126673));
        RegisterRoute<BindingService>(StringTable2.Get(-1952126502));
        RegisterRoute<DocumentTitleTracker>(StringTable2.Get(-1952126522));
        RegisterRoute<TransportBridge>(StringTable2.Get(-1952126474));
        RegisterRoute<SettingsPublisher>(StringTable2.Get(-1952126563));
    }

    internal TaskScheduler GetTaskScheduler()
    {
        // Only valid while a server exists; before Start or after Stop, _server is null.
        return _server.GetScheduler();
    }

    [Configurable("enabled")]
    public bool Enabled
    {
        get { return _enabled; }
        set { _enabled = value; }
    }

    [Configurable("prefixes")]
    public string[] Prefixes
    {
        get { return _prefixes; }
        set { _prefixes = value; }
    }

    public void Start()
    {
        // Without the web-server edition flag on a legacy system nothing happens, not even marking
        // the server active.
        if (!AppInfo.HasEdition(FeatureFlag.WebServer) && AudioEngine.IsLegacySystem())
            return;

        // The server is marked active even when it is disabled or already running, since this
        // comes before those early returns.
        _active = true;

        if (_server != null)
            return;

        if (!_enabled)
            return;

        _router = new Router();
        _router.Map(StringTable2.Get(-1952126582), new ActivatorFactory<RequestRouter>());
        _router.Map(StringTable2.Get(-1952126537), new MediaCache());

        foreach (var i in _host.GetAllResources(StringTable2.Get(-1952126560)))
        {
            string path;
            // One resource key maps to a fixed path, and every other key gets a path built around
            // its name. Each is served from a folder when one exists, or else from a zip archive.
            if (i.Key == StringTable2.Get(-1952125358))
                path = StringTable2.Get(-1952080644);
            else
                path = StringTable2.Get(-1952080644) + i.Key + StringTable2.Get(-1952080644);

            if (System.IO.Directory.Exists(i.Value))
                _router.Map(path, new FileRequestHandler(new CompiledResourceStream(i.Value)));
            else
                _router.Map(path, new FileRequestHandler(new ZipArchiveFileSource(i.Value)));
        }

        foreach (var i in _host.GetAllResources(StringTable2.Get(-1952125369)))
        {
            // For this second group, a folder is served directly by path rather than through a
            // compiled resource stream.
            if (System.IO.Directory.Exists(i.Value))
                _router.Map(StringTable2.Get(-1952125323) + i.Key + StringTable2.Get(-1952080644), new FileRequestHandler(i.Value));
            else
                _router.Map(StringTable2.Get(-1952125323) + i.Key + StringTable2.Get(-1952080644), new FileRequestHandler(new ZipArchiveFileSource(i.Value)));
        }

        if (System.IO.Directory.Exists(_host.GetSongsFolder()))
            _router.Map(StringTable2.Get(-1952125333), new FileRequestHandler(_host.GetSongsFolder()));

        // Registered after all mappings: the not-found step first, then error writing.
        _router.Use(Router.ThrowNotFound);
        _router.Use(Router.WriteErrorResponse);

        try
        {
            _server = new HttpServer(null);

            // A null or empty prefix list falls back to the same single default prefix the field
            // starts with.
            if (_prefixes != null && _prefixes.Length > 0)
                _server.SetPrefixes(_prefixes);
            else
                _server.SetPrefix(StringTable2.Get(-1952126636));

            _server.RequestHandler = ProcessRequest;
            _server.Start();
        }
        catch (Exception err)
        {
            string prefixList = string.Empty;
            // The prefix list is added to the error text only when prefixes are set, and the
            // failure is reported rather than thrown.
            if (_prefixes != null)
                prefixList = string.Format(Localizer.Localize(StringTable2.Get(-1952125415)), string.Join(StringTable2.Get(-1952068761), _prefixes));
            HostController.GetInstance().ErrorReported.Invoke(string.Format(Localizer.Localize(StringTable2.Get(-1952125379)), err.Message, prefixList));
        }
    }

    public void Stop()
    {
        // Clearing _server lets the next Start build a new router and server.
        _active = false;

        // Stop server if running
        if (_server == null)
            return;

        _server.Stop();
        _server = null;
    }

    private Task ProcessRequest(HttpServer server, HttpListenerContext context)
    {
        Type handlerType;
        BindingDescriptor match = FindRoute(context.Request.Url.LocalPath, out handlerType);
        if (match != null)
        {
            // A new handler is created for each request and initialized with the match, and the
            // match's Tag is passed to it.
            RouteHandler m = (RouteHandler)Activator.CreateInstance(handlerType);
            m.Initialize(null, match);
            return m.HandleRequestAsync(server, context, match.Tag);
        }

        // Paths that no registered pattern matches go to the static router.
        return _router.HandleAsync(server, context);
    }

    public void RegisterRoute<T>(string path) where T : RouteHandler
    {
        _routes.Add(new RouteEntry()
        {
            pathPattern = path,
            handlerType = typeof(T)
        });
    }

    public BindingDescriptor FindRoute(string path, out Type handlerType)
    {
        // A linear scan in registration order; handlerType is null when nothing matches.
        foreach (var rt in _routes)
        {
            var m = RoutePatterns.MatchRoute(rt.pathPattern, path);
            if (m != null)
            {
                handlerType = rt.handlerType;
                return m;
            }
        }
        handlerType = null;
        return null;
    }

    private sealed class RouteEntry
    {
        public string pathPattern;
        public Type handlerType;
    }
}
