/*
 * Answers the /resolve, /watch and /unwatch routes. Each route parses a pattern with the audio
 * engine's binding template, renders it to a string and reports whether it is a binding
 * expression. A dynamic pattern passed to /watch gets a numeric id and a PatternWatch. That watch
 * re-renders the pattern on each change notification and posts "/pattern-details" through a
 * throttled action. OnFinished disposes all watches that are still registered.
 */
using System;
using System.Collections.Generic;

internal sealed class PathWatchService : RouteHandler
{
    private BindingTemplate _dynamicQueryService;
    /// <summary>
    /// Ids start at 1, so an id of 0 in a /watch reply marks a pattern that is not being watched.
    /// </summary>
    private int _nextWatchId = 1;
    private Dictionary<int, PatternWatch> _watches = new Dictionary<int, PatternWatch>();

    public PathWatchService()
    {
        _dynamicQueryService = HostController.GetInstance().GetAudioEngine().GetBindingTemplate();
    }

    public override void OnFinished()
    {
        foreach (var x in _watches)
        {
            x.Value.Dispose();
        }

        _watches.Clear();

        base.OnFinished();
    }

    [SerializedName("/resolve")]
    [PlaceholderItem]
    private object Resolve(string pattern)
    {
        var dqs = _dynamicQueryService;

        // Parse and create pattern object
        var pat = dqs.Parse(pattern);

        // Resolve it again as a string
        var str = dqs.Render(pat, null);

        // Is it dynamic?
        bool dynamic = BindingTemplate.IsBindingExpression(pat);

        // Registers nothing, and unlike /watch it does not check attachment first.
        return new Pair2<string, bool>(str, dynamic);
    }

    [SerializedName("/watch")]
    [PlaceholderItem]
    private object WatchPattern(string pattern)
    {
        //  Ensure context correct
        if (!IsAttached())
            throw new InvalidOperationException("Framework Error: cross-thread exception");

        // Parse and create pattern object
        var dqs = _dynamicQueryService;
        var pat = dqs.Parse(pattern);

        // Resolve it again as a string
        var str = dqs.Render(pat, null);

        // Is it dynamic?
        bool dynamic = BindingTemplate.IsBindingExpression(pat);
        int patternId = 0;

        // Setup change monitoring
        if (dynamic)
        {
            // The first dynamic watch gets id 1 and the next gets 2. Ids are not reused after an
            // unwatch.
            patternId = _nextWatchId++;
            _watches[patternId] = new PatternWatch(this, patternId, pat, str);
        }

        return new PatternMatch<string, bool, int>(str, dynamic, patternId);
    }

    [SerializedName("/unwatch")]
    [PlaceholderItem]
    private object UnwatchPattern(int patternId)
    {
        //  Ensure context correct
        if (!IsAttached())
            throw new InvalidOperationException("Framework Error: cross-thread exception");

        // Unhook change monitoring
        PatternWatch w;
        // An unknown or already removed id is ignored, and the reply is still a UnitMarker.
        if (_watches.TryGetValue(patternId, out w))
        {
            w.Dispose();
            _watches.Remove(patternId);
        }

        return new UnitMarker();
    }

    private sealed class PatternWatch : IDisposable
    {
        public PatternWatch(PathWatchService server, int watchId, object pat, string str)
        {
            this.server = server;
            this.watchId = watchId;
            this.pattern = pat;
            this.lastResolvedString = str;
            this.dqs = HostController.GetInstance().GetAudioEngine().GetBindingTemplate();
            // The handler re-renders the pattern on each notification.
            dqs.Subscribe(pattern, handler);
            // The handler calls Trigger on this action instead of posting directly.
            timer = new ThrottledAction(OnTimer, 0.25);
        }

        void OnTimer()
        {
            // After Dispose the pattern is null, so a late timer callback posts nothing.
            if (pattern!=null)
            server.PostMessage("/pattern-details", new ResolvedPair<int, string>(watchId, lastResolvedString));
        }

        public void Dispose()
        {
            // A null pattern serves as the disposed flag, so a second Dispose does nothing.
            if (pattern != null)
            {
                timer.Dispose();
                dqs.Unsubscribe(pattern, null);
                pattern = null;
                dqs = null;
            }
        }

        void handler()
        {
            var r = dqs.Render(pattern, null);
            // The timer is triggered only when the rendered string differs, and the posted message
            // carries the latest string.
            if (r != lastResolvedString)
            {
                lastResolvedString = r;
                timer.Trigger();
            }
        }

        BindingTemplate dqs;
        PathWatchService server;
        int watchId;
        object pattern;
        string lastResolvedString;
        ThrottledAction timer;
    }
}
