/*
 * Wraps a native transport object and forwards each operation to it through MakeArgument with a
 * numeric selector. The ControlBase list is mirrored into native slots: an insert sets the item's
 * Host and stores its handle at the same index, a remove clears both, and a move passes both
 * indices on. Native activity changes come back through a stored callback, which chooses the
 * active or inactive handler chain by querying IsActive.
 */
using System;

/// <summary>
/// Wraps a native timer and transport object that hosts a list of controls
/// </summary>
public sealed class TransportController : AttachableObject
{
    private int _blockSize;
    private int _sampleRate;
    private Action _nativeCallback;
    private bool _enabled;
    private Action _activeHandlers;
    private Action _inactiveHandlers;
    private ObservableList2<ControlBase> _items = new ObservableList2<ControlBase>();
    private float _interval = 5f;

    public TransportController() : base(CoreInterop.Interop_Construct(HandleKind.Transport, IntPtr.Zero))
    {
        _items.AfterInsert = new Action<int, ControlBase>(OnItemInserted);
        _items.AfterRemove = new Action<int, ControlBase>(OnItemRemoved);
        _items.Moved = new Action<int, int>((from, to) =>
        {
            SetIntOption(from, to);
        });
        // Held in a field so that the delegate passed to native code stays reachable while this
        // object lives.
        _nativeCallback = new Action(OnActiveChanged);
        MakeArgument(8, _nativeCallback);
    }

    public ObservableList2<ControlBase> GetItems()
    {
        return _items;
    }

    protected override void OnNotify(AudioEngine engine)
    {
        // Caches the buffer size and sample rate that GetPosition needs to turn blocks into
        // seconds.
        _blockSize = engine.GetHostPlugin().GetBufferSize();
        _sampleRate = engine.GetHostPlugin().GetSampleRate();
        base.OnNotify(engine);
    }

    private void OnActiveChanged()
    {
        if (IsActive())
        {
            if (_activeHandlers != null)
            {
                _activeHandlers.Invoke();
            }
        }
        else if (_inactiveHandlers != null)
        {
            _inactiveHandlers.Invoke();
        }
    }

    public float GetInterval()
    {
        return _interval;
    }

    public void SetInterval(float seconds)
    {
        _interval = seconds;
        // The native side takes whole milliseconds: 0.25 seconds becomes 250, and 0.0015 truncates
        // to 1.
        MakeArgument(0, (int)(seconds * 1000f));
    }

    public bool IsEnabled()
    {
        return _enabled;
    }

    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        MakeArgument(1, enabled);
    }

    public void Start()
    {
        // Start and Stop do nothing while there is no active container.
        if (!HasActiveContainer())
            return;
        MakeArgument(2);
    }

    public void Stop()
    {
        if (!HasActiveContainer())
            return;
        MakeArgument(3);
    }

    public float GetPosition()
    {
        IntPtr result = MakeArgument(6);
        int blocks = result.ToInt32();
        // Example: 375 blocks of 512 samples at 48000 Hz give 375 * 512 / 48000 = 4 seconds.
        return (float)(blocks * _blockSize) / (float)_sampleRate;
    }

    public void LoadFile(string path)
    {
        MakeArgument(4, path);
    }

    public void Unload()
    {
        MakeArgument(5);
    }

    public void AddActiveHandler(Action handler)
    {
        _activeHandlers += handler;
    }

    public void RemoveActiveHandler(Action handler)
    {
        _activeHandlers -= handler;
    }

    public void AddInactiveHandler(Action handler)
    {
        _inactiveHandlers += handler;
    }

    public void RemoveInactiveHandler(Action handler)
    {
        _inactiveHandlers -= handler;
    }

    public bool IsActive()
    {
        // Any nonzero result from selector 7 counts as active.
        return MakeArgument(7) != IntPtr.Zero;
    }

    private void OnItemInserted(int index, ControlBase item)
    {
        item.Host = this;
        SetPointer(index, item.GetHandle());
    }

    private void OnItemRemoved(int index, ControlBase item)
    {
        item.Host = null;
        ResetOption(index);
    }
}
