/*
 * Wraps a native slot node with an active flag, an optional host transport target and an ordered
 * list of clock observers. Each setter stores the value locally and then pushes it to the native
 * object. The observer list hooks keep each observer's owner link and the native slot at its list
 * index in step with insertions, removals and moves.
 */
using System;

public sealed class SlotNode : AttachableObject, IClockDevice
{
    private bool _active;
    private HostTransport _target;
    private SlotNode _owner;
    private ObservableList2<IClockDevice> _observers = new ObservableList2<IClockDevice>();

    public SlotNode()
        : base(CoreInterop.Interop_Construct(HandleKind.SlotNode, IntPtr.Zero))
    {
        _observers.AfterInsert = OnObserverInserted;
        _observers.AfterRemove = OnObserverRemoved;
        // Moves forward the from and to indices to the native side, so native order matches list
        // order.
        _observers.Moved = (from, to) => SetIntOption(from, to);
    }

    public bool GetActive()
    {
        return _active;
    }

    public void SetActive(bool value)
    {
        _active = value;
        MakeArgument(1, value);
    }

    public HostTransport GetTarget()
    {
        return _target;
    }

    public void SetTarget(HostTransport value)
    {
        _target = value;
        // A null target is sent to the native side as a zero handle.
        MakeArgument(0, value == null ? IntPtr.Zero : value.GetHandle());
    }

    public ObservableList2<IClockDevice> GetObservers()
    {
        return _observers;
    }

    IntPtr IClockDevice.GetNativeHandle()
    {
        return MakeArgument(2);
    }

    SlotNode IClockDevice.GetOwner()
    {
        return _owner;
    }

    void IClockDevice.SetOwner(SlotNode owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// The owner is set before the observer's native handle is placed at the same index it has in
    /// the list.
    /// </summary>
    private void OnObserverInserted(int index, IClockDevice item)
    {
        item.SetOwner(this);
        SetPointer(index, item.GetNativeHandle());
    }

    /// <summary>
    /// Clears the owner and resets the native option at the removed index.
    /// </summary>
    private void OnObserverRemoved(int index, IClockDevice item)
    {
        item.SetOwner(null);
        ResetOption(index);
    }
}
