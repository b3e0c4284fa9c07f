/// <summary>
/// Passes a native handle to AttachableObject and adds a public TransportController Host field.
/// </summary>
public abstract class ControlBase : AttachableObject
{
    public TransportController Host;

    public ControlBase(nint handle) : base(handle)
    {
    }
}
