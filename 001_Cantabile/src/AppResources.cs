/*
 * Creates shared resources lazily. GetStore builds one at instance under a lock and wraps it in a
 * new co on every call. The embedded resource stream is opened once per thread, because its field
 * is thread-static.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

internal static partial class AppResources
{
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static co GetStore()
    {
        var flag = AppResources._store == null;
        if (flag)
        {
            AppResources._store = new at();
        }
        return new co(AppResources._store);
    }

    public static Stream GetResourceStream()
    {
        var flag = AppResources._stream == null;
        if (flag)
        {
            AppResources._stream = typeof(AppResources).Assembly.GetManifestResourceStream("6c6a2d5c3a3d408197c2b01e573a70bd");
        }
        return AppResources._stream;
    }

    private static at _store;

    [ThreadStatic]
    private static Stream _stream;
}
