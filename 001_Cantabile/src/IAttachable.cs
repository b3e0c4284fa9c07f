using System;

/// <summary>
/// A native object that another native object can hold a reference to. Attaching records the
/// owner and returns the native handle to store; detaching drops the owner.
/// </summary>
public interface IAttachable
{
    // Attach to an owner, returning the native handle
    IntPtr Attach(object owner);

    // Detach from the owner
    void Detach();
}
