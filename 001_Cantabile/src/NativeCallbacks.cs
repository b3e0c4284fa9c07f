/*
 * Wraps two native calls, each of which delivers its results through a callback; the lambdas
 * capture those results into locals, which are then copied to the out parameters.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

static class NativeCallbacks
{
    public static bool TryGetBytes(string path, out byte[] rgba, out string errorMessage)
    {
        if (path == null)
            path = string.Empty;

        byte[] data = null;
        string error = null;
        // Bytes are copied into a managed array inside the callback. If the callback never runs,
        // rgba stays null, and a zero length yields an empty array.
        bool result = CoreInterop.ParseBytes(path, (len, bytes, message) =>
        {
            error = message;
            data = new byte[len];
            if (len != 0)
            {
                Marshal.Copy(bytes, data, 0, len);
            }
        });
        rgba = data;
        errorMessage = error;
        return result;
    }

    public static bool TryGetText(string path, out string content, out string errorMessage)
    {
        string text = null;
        string error = null;
        bool result = CoreInterop.ExpandMacros(path, (value, message) =>
        {
            text = value;
            error = message;
        });
        content = text;
        errorMessage = error;
        return result;
    }
}
