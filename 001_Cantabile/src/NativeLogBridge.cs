/// <summary>
/// Four static pass-throughs to the CoreInterop crash-reporting calls. LogException sends the
/// exception's full ToString text and the caller's handled flag.
/// </summary>
internal static class NativeLogBridge
{
    public static void LogMessage(string category, string name)
    {
        CoreInterop.CrashReporting_init(category, name);
    }

    public static void StartNativeLog()
    {
        CoreInterop.CrashReporting_throwNativeException();
    }

    public static void LogException(System.Exception x, bool handled)
    {
        CoreInterop.CrashReporting_sendCrashReport(x.ToString(), handled);
    }

    public static void StopNativeLog()
    {
        CoreInterop.CrashReporting_close();
    }
}
