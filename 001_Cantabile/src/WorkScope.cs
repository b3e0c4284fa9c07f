using System;
using System.Collections.Generic;

// Marks a block of UI work: while an instance is alive the UI is flagged as blocked
sealed class WorkScope : IDisposable
{
    public WorkScope()
    {
        _active = true;
        CoreInterop.EnterUIBlock();
    }

    ~WorkScope() { Dispose(); }

    public void Dispose()
    {
        // Keeps LeaveUIBlock to one call per scope, even when Dispose and the finalizer both run.
        if (!_active)
            return;

        CoreInterop.LeaveUIBlock();
        _active = false;
    }

    bool _active;

    // Filter applied while the UI is blocked
    static UIBlockFilter _context;

    public static UIBlockFilter GetContext()
    {
        return _context;
    }

    public static void SetContext(UIBlockFilter context)
    {
        _context = context;
        CoreInterop.SetUIBlockFilterCallback(_context);
    }

    // Returns true (and warns) if any scope is still open
    public static bool CheckOpenScopes()
    {
        if (CoreInterop.IsUIBlocked() > 0)
        {
            DebugLog.Warning("RunningCheck() bailed because we're in a modal dialog", Array.Empty<object>());
            return true;
        }

        return false;
    }

    // Actions to run once the UI block completes
    static List<Action> _logStrings;
    /// <summary>
    /// Held in a static field so the registered callback delegate stays referenced.
    /// </summary>
    static Action _logStringDelegate;

    // Queue an action to run when the UI block completes
    public static void Enqueue(Action log)
    {
        if (_logStrings == null)
        {
            _logStringDelegate = AsyncLogMain;
            CoreInterop.SetUIBlockCompleteCallback(_logStringDelegate);
            _logStrings = new List<Action>();
        }

        _logStrings.Add(log);
    }

    static void AsyncLogMain()
    {
        // Count is reread each pass, so actions queued during the run also run; a throwing action
        // stops the rest and skips Clear.
        for (int i = 0; i < _logStrings.Count; i++)
            _logStrings[i]();

        _logStrings.Clear();
    }
}
