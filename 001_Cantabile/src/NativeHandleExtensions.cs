/*
 * Extension that returns an object's native handle, or IntPtr.Zero when the object is null.
 */
using System;

internal static class NativeHandleExtensions
{
    public static IntPtr GetNativeHandle(this NativeObject obj)
    {
        if (obj != null)
        {
            return obj.GetHandle();
        }
        return IntPtr.Zero;
    }
}
