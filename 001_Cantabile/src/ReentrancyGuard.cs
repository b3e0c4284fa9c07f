using System;
using System.Collections.Generic;

/// <summary>
/// Marks a section (e.g. opening a song) during which pending host actions must not run. Actions
/// posted while any guard is active run when the outermost guard is disposed.
/// </summary>
internal sealed class ReentrancyGuard : IDisposable
{
    [ThreadStatic] static int s_depth;
    [ThreadStatic] static List<Action> s_posted;

    bool _disposed;

    public ReentrancyGuard()
    {
        s_depth++;
    }

    public static bool IsActive()
    {
        return s_depth > 0;
    }

    public static void Post(Action action)
    {
        if (!IsActive())
        {
            action();
            return;
        }

        if (s_posted == null)
            s_posted = new List<Action>();
        s_posted.Add(action);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        if (--s_depth > 0 || s_posted == null)
            return;

        var posted = s_posted;
        s_posted = null;
        foreach (var action in posted)
            action();
    }
}
