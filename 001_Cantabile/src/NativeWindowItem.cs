/*
 * Wraps a natively constructed port object for a named device and exposes its handles through
 * several interfaces. A shared static name list sets the initial selection state. It also feeds
 * the device listing, which merges those names with the ones the native layer enumerates. Only one
 * parent is linked at a time.
 */
using System;
using System.Collections.Generic;

public sealed class NativeWindowItem : AttachableObject, IClockDevice, IAttachable, IHandleProvider
{
    string _name;
    IAttachable _parent;
    NativeHookHost _host;
    bool _selected;
    SlotNode _slot;
    object _attachedOwner;

    public NativeWindowItem(string name) : base(CoreInterop.Interop_Construct(HandleKind.MidiOutPort, IntPtr.Zero))
    {
        _name = name;
        MakeArgument(0, name);
        // An item is selected only if its name was registered before it was created; registering
        // the name later does not change existing items.
        SetSelected(registry.Contains(name));
    }

    public static List<string> registry = new List<string>();

    public string GetName()
    {
        return _name;
    }

    public IAttachable GetParentHandle()
    {
        return _parent;
    }

    public void SetParentHandle(IAttachable parent)
    {
        // The old parent is detached before the new one is attached.
        if (_parent != null)
            _parent.Detach();
        _parent = parent;
        MakeArgument(2, _parent == null ? IntPtr.Zero : _parent.Attach(this));
    }

    public NativeHookHost GetHost()
    {
        return _host;
    }

    public void SetHost(NativeHookHost host)
    {
        _host = host;
    }

    public bool IsSelected()
    {
        return _selected;
    }

    public void SetSelected(bool selected)
    {
        _selected = selected;
        MakeArgument(6, _selected);
    }

    public static void Register(string name)
    {
        registry.Add(name);
    }

    public static void ForEachRegistered(Action<string> callback)
    {
        registry.ForEach(name => callback(name));
        // Registered names come first, then the native ones; duplicates between the two sources
        // are not removed.
        CoreInterop.EnumerateMidiOutDevices(new StringCallback(name => callback(name)));
    }

    public static List<string> GetSortedRegistered()
    {
        var results = new List<string>();
        ForEachRegistered(results.Add);
        // Example: registered "b" and native "A" give "A", "b", because the sort ignores case.
        results.Sort(StringComparer.InvariantCultureIgnoreCase);
        return results;
    }

    IntPtr IClockDevice.GetNativeHandle()
    {
        return MakeArgument(3);
    }

    SlotNode IClockDevice.GetOwner()
    {
        return _slot;
    }

    void IClockDevice.SetOwner(SlotNode slot)
    {
        _slot = slot;
    }

    IntPtr IAttachable.Attach(object owner)
    {
        _attachedOwner = owner;
        return MakeArgument(4);
    }

    void IAttachable.Detach()
    {
        _attachedOwner = null;
    }

    /// <summary>
    /// This uses a different argument slot from IClockDevice.GetNativeHandle, so the handle
    /// returned depends on which interface is used.
    /// </summary>
    IntPtr IHandleProvider.GetNativeHandle()
    {
        return MakeArgument(5);
    }
}
