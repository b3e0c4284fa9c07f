using System;
using System.Threading;

// More of the engine host: transport, engine lock and the event dispatcher
public sealed partial class MetronomeSettings
{
    readonly object _engineLock = new object();
    EngineDispatcher _dispatcher;

    // The transport of the current clock source (null when none)
    public HostTransport GetTransport()
    {
        return _transport;
    }

    // Raised when the transport changes state or is swapped
    public void AddTransportChangedHandler(Action a)
    {
        AddMetronomeChangedHandler(a);
    }

    public void RemoveTransportChangedHandler(Action a)
    {
        RemoveMetronomeChangedHandler(a);
    }

    // Raised when the clock source (and so the transport) is replaced
    public void AddTransportResetHandler(Action a)
    {
        AddClockSourceChangedHandler(a);
    }

    public void RemoveTransportResetHandler(Action a)
    {
        RemoveClockSourceChangedHandler(a);
    }

    // The driver's restart notices. The engine's ready and update lists cannot carry them: AudioEngine.SetRouteNode
    // fires both on every clock-source change, that is on every song activation. Start hands the running session's
    // change notice (the driver's own report) on as a restart request; nothing in the engine reports a needed restart.
    Action _restartRequested;
    Action _restartNeeded;

    public void AddRestartRequestedHandler(Action a)
    {
        _restartRequested += a;
    }

    public void AddRestartNeededHandler(Action a)
    {
        _restartNeeded += a;
    }

    void OnDriverChanged()
    {
        if (_restartRequested != null)
            _restartRequested();
    }

    // Dropouts counted by the profiler figures
    public uint GetDropoutCount()
    {
        return _errorCount;
    }

    // Serialises engine start/stop and graph changes; re-entrant on the same thread
    public IDisposable Lock()
    {
        Monitor.Enter(_engineLock);
        return new LockScope(_engineLock);
    }

    public EngineDispatcher GetDispatcher()
    {
        if (_dispatcher == null)
            _dispatcher = new EngineDispatcher(this);
        return _dispatcher;
    }

    // The shortcut keys of the commands (for showing a command's key beside what it acts on)
    public GuiKit.ShortcutKeys GetLibraryScripts()
    {
        return AppHost.Shell != null && AppHost.Shell.ShortcutKeys != null ? AppHost.Shell.ShortcutKeys : new GuiKit.ShortcutKeys(null);
    }

    sealed class LockScope : IDisposable
    {
        object _lock;

        public LockScope(object l)
        {
            _lock = l;
        }

        public void Dispose()
        {
            object l = Interlocked.Exchange(ref _lock, null);
            if (l != null)
                Monitor.Exit(l);
        }
    }

    /// <summary>
    /// Pushes queued engine events through. Suspension nests; a flush asked for while suspended
    /// runs when the last suspension ends.
    /// </summary>
    public sealed class EngineDispatcher
    {
        MetronomeSettings _owner;
        int _suspendCount;
        bool _flushPending;

        public EngineDispatcher(MetronomeSettings owner)
        {
            _owner = owner;
        }

        public bool IsSuspended()
        {
            return _suspendCount > 0;
        }

        public void SetSuspended(bool suspended)
        {
            if (suspended)
            {
                _suspendCount++;
                return;
            }
            if (_suspendCount > 0 && --_suspendCount == 0 && _flushPending)
                Flush();
        }

        public void Flush()
        {
            if (_suspendCount > 0)
            {
                _flushPending = true;
                return;
            }
            _flushPending = false;
            if (_owner.GetAudioCore() != null)
                _owner.GetAudioCore().Flush();
        }
    }
}
