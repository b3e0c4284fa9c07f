using System;

/// <summary>
/// A native object that another native object can hold a reference to. Attaching records the
/// owner and returns the native handle to store; detaching drops the owner.
/// </summary>
public interface IAttachable
{
    // Attach to an owner, returning the native handle
    IntPtr __ncca4c36de2b291511b068807(object owner);

    // Detach from the owner
    void __n5e98ab16f030d9167e02323f();

    IntPtr Attach(object owner) => __ncca4c36de2b291511b068807(owner);
    void Detach() => __n5e98ab16f030d9167e02323f();
}
