/*
 * Wraps a native binding handle made through CoreInterop and passes target, disconnect and enable
 * changes to it via MakeArgument. The binding can itself be attached to an owner, which records
 * that owner and returns its own handle argument.
 */
using System;

internal sealed class HandleBinding : AttachableObject, IAttachable
{
    public object Tag;
    private IAttachable _target;
    private object _owner;
    private bool _enabled = true;

    public HandleBinding() : base(CoreInterop.Interop_Construct(HandleKind.Binding, IntPtr.Zero))
    {
    }

    public IAttachable GetTarget()
    {
        return _target;
    }

    public void SetTarget(IAttachable target)
    {
        if (_target != null)
            _target.Detach();
        _target = target;
        // A null target sends a zero handle; otherwise the target is attached with this binding as
        // its owner.
        MakeArgument(1, _target == null ? IntPtr.Zero : _target.Attach(this));
    }

    public void Disconnect()
    {
        MakeArgument(2);
    }

    IntPtr IAttachable.Attach(object owner)
    {
        _owner = owner;
        return MakeArgument(0);
    }

    void IAttachable.Detach()
    {
        _owner = null;
    }

    public bool IsEnabled()
    {
        return _enabled;
    }

    public void SetEnabled(bool enabled)
    {
        MakeArgument(3, _enabled = enabled);
    }
}
