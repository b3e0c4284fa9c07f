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
        // The previous target is detached before the new one attaches. A null target passes a zero
        // handle.
        if (this.target != null)
        {
            this.target.__n5e98ab16f030d9167e02323f();
        }
        this.target = value;
        this.MakeArgument(1, this.target != null ? this.target.__ncca4c36de2b291511b068807(this) : default(System.IntPtr));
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

    public void __n0e099b0d55e841bd63c54cf8(global::System.Action action)
    {
        // The field keeps the wrapper referenced until it runs, and the wrapper clears the field
        // afterwards. A newer call replaces any pending action.
        this.pendingAction = ()=>{ action (); this.pendingAction = null; };
        this.MakeArgument(3, this.pendingAction);
    }

    public void __n12ffcab87ee8cb704e57cd40()
    {
        this.MakeArgument(4);
    }

    public void __n59c1b104470c58c201b87c9b()
    {
        this.SetLocked(false);
    }

    nint IAttachable.__ncca4c36de2b291511b068807(object owner)
    {
        // The owner is recorded on attach and cleared by the detach method below.
        this.attachedOwner = owner;
        return base.MakeArgument(0);
    }

    void IAttachable.__n5e98ab16f030d9167e02323f()
    {
        this.attachedOwner = null;
    }

    private IAttachable target;
    private bool locked;
    private System.Action pendingAction;
    private object attachedOwner;
}
