/// <summary>
/// Wraps a handle created through CoreInterop and keeps each value it sets in a field, so the
/// getters answer without querying the handle. Each setter also passes its value to a numbered
/// MakeArgument slot, and another wire can attach it as its target through IAttachable.
/// </summary>
public sealed class AudioWire : AttachableObject, IAttachable, ILifecycle
{
    public AudioWire()
        : base(CoreInterop.Interop_Construct(HandleKind.AudioWire, System.IntPtr.Zero))
    {
    }

    public IAttachable GetTarget()
    {
        return this.target;
    }

    public void SetTarget(IAttachable value)
    {
        // The old target is detached before it is replaced, so at most one target stays attached
        // through this wire.
        if (this.target != null)
        {
            this.target.Detach();
        }
        this.target = value;
        this.MakeArgument(1, this.target != null ? this.target.Attach(this) : default(System.IntPtr));
    }

    public bool IsLocked()
    {
        return this.locked;
    }

    public void SetLocked(bool value)
    {
        this.locked = value;
        this.MakeArgument(2, value);
    }

    public void WhenComplete(global::System.Action action)
    {
        // The wrapper clears pendingAction after the callback runs, so a later WhenComplete starts
        // fresh.
        this.pendingAction = ()=>{ action (); this.pendingAction = null; };
        this.MakeArgument(3, this.pendingAction);
    }

    public void Release()
    {
        this.MakeArgument(4);
    }

    public void Start()
    {
        this.SetLocked(false);
    }

    nint IAttachable.Attach(object owner)
    {
        this.attachedOwner = owner;
        return base.MakeArgument(0);
    }

    void IAttachable.Detach()
    {
        this.attachedOwner = null;
    }

    private IAttachable target;
    private bool locked;
    private System.Action pendingAction;
    private object attachedOwner;
}
