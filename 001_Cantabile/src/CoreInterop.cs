/*
 * Declares the managed entry points into the native CantabileCore library, plus three small
 * wrappers over them. Most native objects are reached through IntPtr handles. A handle comes from
 * Interop_Construct or a type-specific *_construct import. It is then driven by the
 * Interop_Invoke* family, which passes an integer method selector with one typed argument and gets
 * an IntPtr back, and it is later passed to Interop_dispose or Interop_destroy. Strings and lists
 * come back through delegate callbacks rather than return values. The static helpers at the end
 * turn a callback-delivered string into an ordinary return value.
 */
using System;
using System.Runtime.InteropServices;
using Cantabile.Core;

/// <summary>
/// Just a helper for calling native methods
/// </summary>
internal static class CoreInterop
{
    /// <summary>
    /// No file extension is given, so the runtime's library probing adds the platform's naming,
    /// such as CantabileCore.dll on Windows; every import below loads from this one module.
    /// </summary>
    const string DllPath = "CantabileCore";

    /// <summary>
    /// The returned handle, like those from the *_construct imports, is the first argument of the
    /// handle-taking calls below, which treat it as an opaque pointer.
    /// </summary>
    [DllImport(DllPath)]
    public static extern IntPtr Interop_Construct(HandleKind kind, IntPtr owner);

    /// <summary>
    /// Text crosses from native code by invoking the delegate with the string instead of returning
    /// a pointer.
    /// </summary>
    [DllImport(DllPath)]
    public static extern void Interop_GetErrorString(int code, StringCallback callback);

    [DllImport(DllPath)]
    public static extern void GetDefaultVstPluginPath(StringCallback callback);

    [DllImport(DllPath)]
    public static extern void Interop_destroy(IntPtr handle);

    [DllImport(DllPath)]
    public static extern void Interop_dispose(IntPtr handle);

    /// <summary>
    /// The integer method picks the operation on the native side; the Invoke* overloads differ only
    /// in the type of their single argument, and what the returned IntPtr means depends on the
    /// method.
    /// </summary>
    [DllImport(DllPath)]
    public static extern IntPtr Interop_invoke(IntPtr handle, int method);

    [DllImport(DllPath)]
    public static extern IntPtr Interop_InvokeBool(IntPtr handle, int method, bool value);

    [DllImport(DllPath)]
    public static extern IntPtr Interop_InvokeInt(IntPtr handle, int method, int value);

    [DllImport(DllPath)]
    public static extern IntPtr Interop_InvokeInt64(IntPtr handle, int method, long value);

    [DllImport(DllPath)]
    public static extern IntPtr Interop_InvokeFloat(IntPtr handle, int method, float value);

    [DllImport(DllPath)]
    public static extern IntPtr Interop_InvokeDouble(IntPtr handle, int method, double value);

    /// <summary>
    /// LPWStr passes the string as a UTF-16 pointer that is valid only during the call, so native
    /// code that keeps the text has to copy it.
    /// </summary>
    [DllImport(DllPath)]
    public static extern IntPtr Interop_InvokeString(IntPtr handle, int method, [MarshalAs(UnmanagedType.LPWStr)] string value);

    [DllImport(DllPath)]
    public static extern IntPtr Interop_InvokeObject(IntPtr handle, int method, IntPtr value);

    [DllImport(DllPath)]
    public static extern IntPtr Interop_InvokePtr(IntPtr handle, int method, IntPtr value);

    /// <summary>
    /// Same entry point as the overload above, but the argument is a pointer to a NativeResult that
    /// native code writes; the method selector decides which overload is meaningful.
    /// </summary>
    [DllImport(DllPath)]
    public static extern IntPtr Interop_InvokePtr(IntPtr handle, int method, out NativeResult result);

    [DllImport(DllPath)]
    public static extern void Interop_GetString(IntPtr handle, int method, int index, StringCallback callback);

    [DllImport(DllPath)]
    public static extern float Interop_GetFloat(IntPtr handle, int method, int index);

    [DllImport(DllPath)]
    public static extern double Interop_GetDouble(IntPtr handle, int method, int index);

    [DllImport(DllPath)]
    public static extern double Interop_ConvertDouble(IntPtr handle, int method, double value);

    [DllImport(DllPath)]
    public static extern long Interop_GetInt64(IntPtr handle, int method, long value);

    /// <summary>
    /// MarshalAs I1 reads the native return as one byte; default bool marshaling would read a
    /// four-byte BOOL and could pick up stray upper bytes.
    /// </summary>
    [DllImport(DllPath)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool Interop_GetByteArray(IntPtr handle, int method, ByteBuffer buffer);

    /// <summary>
    /// length is the byte count at data; the caller owns data and must keep it valid for the whole
    /// call.
    /// </summary>
    [DllImport(DllPath)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool Interop_SetByteArray(IntPtr handle, int method, int length, IntPtr data);

    [DllImport(DllPath)]
    public static extern void Interop_InsertItem(IntPtr handle, int index, IntPtr item);

    [DllImport(DllPath)]
    public static extern void Interop_UpdateItem(IntPtr handle, int index, IntPtr item);

    [DllImport(DllPath)]
    public static extern void Interop_RemoveItem(IntPtr handle, int index);

    [DllImport(DllPath)]
    public static extern void Interop_MoveItem(IntPtr handle, int from, int to);

    [DllImport(DllPath)]
    public static extern void Interop_Start(IntPtr handle, IntPtr param);

    [DllImport(DllPath)]
    public static extern void Interop_Stop(IntPtr handle, Action callback);

    [DllImport(DllPath)]
    public static extern IntPtr BlobAlloc(IntPtr handle, int size);

    [DllImport(DllPath)]
    public static extern void BlobRetain(IntPtr blob);

    [DllImport(DllPath)]
    public static extern void BlobRelease(IntPtr blob);

    [DllImport(DllPath)]
    public static extern void EnterUIBlock();

    [DllImport(DllPath)]
    public static extern void LeaveUIBlock();

    [DllImport(DllPath)]
    public static extern int IsUIBlocked();

    /// <summary>
    /// Callbacks installed by the Set*Callback imports outlive the call, and a marshaled delegate
    /// stays callable only while managed code still references it, so callers need to hold these
    /// delegates in a field.
    /// </summary>
    [DllImport(DllPath)]
    public static extern void SetUIBlockCompleteCallback(Action callback);

    [DllImport(DllPath)]
    public static extern void SetUIBlockFilterCallback(UIBlockFilter filter);

    [DllImport(DllPath)]
    public static extern IntPtr Interop_SetDebugName(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string name);

    [DllImport(DllPath)]
    public static extern IntPtr Interop_SetDebugFlag(IntPtr handle, bool flag);

    /// <summary>
    /// Driver type and name travel as UTF-16 strings, and the returned handle is the one passed to
    /// the AudioDriver_* calls that follow.
    /// </summary>
    [DllImport(DllPath)]
    public static extern IntPtr AudioDriver_construct(IntPtr owner, AudioDriverHost host, [MarshalAs(UnmanagedType.LPWStr)] string driverType, [MarshalAs(UnmanagedType.LPWStr)] string driverName);

    [DllImport(DllPath)]
    public static extern void AudioDriver_EnumInputChannels(IntPtr handle, ChannelEnumerator callback);

    [DllImport(DllPath)]
    public static extern void AudioDriver_EnumOutputChannels(IntPtr handle, ChannelEnumerator callback);

    [DllImport(DllPath)]
    public static extern void AudioDriver_EnableChannel(IntPtr handle, bool input, int channel, bool enable);

    [DllImport(DllPath)]
    public static extern void AudioDriver_EnumSampleRates(IntPtr handle, IntCallback callback);

    [DllImport(DllPath)]
    public static extern void AudioDriver_EnumBufferSizes(IntPtr handle, IntCallback callback);

    /// <summary>
    /// Native code writes the BufferSizeRange for the given sample rate directly into the caller's
    /// struct through the out pointer.
    /// </summary>
    [DllImport(DllPath)]
    public static extern void AudioDriver_GetBufferSizeRange(IntPtr handle, int sampleRate, out BufferSizeRange range);

    [DllImport(DllPath)]
    public static extern void EnumerateAudioDrivers(AudioDriverEnumerator callback);

    [DllImport(DllPath)]
    public static extern void EnumerateMidiInDevices(StringCallback callback);

    [DllImport(DllPath)]
    public static extern void EnumerateMidiOutDevices(StringCallback callback);

    [DllImport(DllPath)]
    public static extern int GetProcessorVirtualCount();

    [DllImport(DllPath)]
    public static extern int GetProcessorCoreCount();

    [DllImport(DllPath)]
    public static extern int GetLogLevel();

    [DllImport(DllPath)]
    public static extern void Interop_WriteLogLineRaw(int level, [MarshalAs(UnmanagedType.LPWStr)] string line);

    [DllImport(DllPath)]
    public static extern void IndentLog();

    [DllImport(DllPath)]
    public static extern void UnindentLog();

    [DllImport(DllPath)]
    public static extern void LogOSVersion();

    [DllImport(DllPath)]
    public static extern void SetLogFileName([MarshalAs(UnmanagedType.LPWStr)] string fileName);

    [DllImport(DllPath)]
    public static extern void SetDebugFlags(DebugFlags flags);

    [DllImport(DllPath)]
    public static extern void CloseLog();

    [DllImport(DllPath)]
    private static extern void GetErrorMessage(StringCallback callback);

    [DllImport(DllPath)]
    public static extern void CrashReporting_init([MarshalAs(UnmanagedType.LPWStr)] string param1, [MarshalAs(UnmanagedType.LPWStr)] string param2);

    [DllImport(DllPath)]
    public static extern void CrashReporting_close();

    [DllImport(DllPath)]
    public static extern void CrashReporting_throwNativeException();

    /// <summary>
    /// Unlike the I1 returns elsewhere, this flag is explicitly marshaled as a four-byte BOOL.
    /// </summary>
    [DllImport(DllPath)]
    public static extern void CrashReporting_sendCrashReport([MarshalAs(UnmanagedType.LPWStr)] string report, [MarshalAs(UnmanagedType.Bool)] bool flag);

    /// <summary>
    /// Status comes back as an int in error alongside the returned handle rather than as a managed
    /// exception.
    /// </summary>
    [DllImport(DllPath)]
    public static extern IntPtr Vst2Plugin_construct([MarshalAs(UnmanagedType.LPWStr)] string path, out int error);

    [DllImport(DllPath)]
    public static extern IntPtr Vst3Plugin_construct([MarshalAs(UnmanagedType.LPWStr)] string path, Guid classId, out int error);

    [DllImport(DllPath)]
    public static extern int Vst3Plugin_enumerateClasses([MarshalAs(UnmanagedType.LPWStr)] string path, PluginClassCollector collector);

    [DllImport(DllPath)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool Vst2Plugin_GetPluginInfo(IntPtr handle, DescriptorCallback callback);

    [DllImport(DllPath)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool Vst2Plugin_EnumShellPlugins(IntPtr handle, ItemCallback callback);

    [DllImport(DllPath)]
    public static extern void Plugin_SetParameterValue(IntPtr handle, int index, float value, bool notify);

    [DllImport(DllPath)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool Plugin_GetAudioPortInfo(IntPtr handle, bool input, int index, AudioPortInfo callback);

    [DllImport(DllPath)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool Plugin_GetMidiPortInfo(IntPtr handle, bool input, int index, ChannelDetailCallback callback);

    /// <summary>
    /// Native code writes count floats starting at values, so the caller must supply a buffer of at
    /// least count elements, for example a fixed array.
    /// </summary>
    [DllImport(DllPath)]
    public static extern unsafe void Plugin_GetAllParameters(IntPtr handle, int count, float* values);

    [DllImport(DllPath)]
    public static extern void InjectMidi(IntPtr handle, IntPtr target, bool flag, ref MidiEvent midiEvent);

    [DllImport(DllPath)]
    public static extern void InjectCallback(IntPtr handle, uint param, bool flag, Action callback);

    [DllImport(DllPath)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool ParseBytes([MarshalAs(UnmanagedType.LPWStr)] string str, DataReceiver receiver);

    [DllImport(DllPath)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool ExpandMacros([MarshalAs(UnmanagedType.LPWStr)] string str, MacroResult result);

    [DllImport(DllPath)]
    public static extern void AddMacro([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string value);

    [DllImport(DllPath)]
    public static extern void SetPagingThreadMode(PagingThreadMode mode);

    /// <summary>
    /// MusicalPosition is returned by value from native code, so its Measure-then-Beat field order
    /// is part of the native contract; the reverse conversion below takes it by reference.
    /// </summary>
    [DllImport(DllPath)]
    public static extern MusicalPosition ConvertPositionToMusicalPosition(IntPtr handle, long position);

    [DllImport(DllPath)]
    public static extern long ConvertMusicalPositionToPosition(IntPtr handle, ref MusicalPosition position);

    [DllImport(DllPath)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool GetTransportTimeSignatureEntry(IntPtr handle, int index, out TickStep entry);

    [DllImport(DllPath)]
    public static extern void SetPluginDpiMode(PluginDpiMode mode);

    [DllImport(DllPath)]
    public static extern ulong GetOsBuildNumber();

    [DllImport(DllPath)]
    public static extern void SetProfileLevel(int level);

    [DllImport(DllPath)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool IsProfilerRunning();

    /// <summary>
    /// Returns a pointer to native profile records and their count in ItemCount; callers read the
    /// records through that pointer.
    /// </summary>
    [DllImport(DllPath)]
    public static extern IntPtr GetProfileData(out int ItemCount);

    [DllImport(DllPath)]
    public static extern void GetProfileTimeFactor(out Int64 Max, out Int64 Per);

    [DllImport(DllPath)]
    public static extern int GetProfilerQueueSize();

    /// <summary>
    /// This relies on the callback running before Interop_GetErrorString returns: the lambda stores
    /// into the captured local, and the method then returns it, so the result is null if native
    /// code never calls back. The next two helpers use the same pattern.
    /// </summary>
    public static string GetErrorString(int code)
    {
        string result = null;
        Interop_GetErrorString(code, new StringCallback(s => { result = s; }));
        return result;
    }

    public static string DefaultVstPluginPath()
    {
        string path = null;
        GetDefaultVstPluginPath(new StringCallback(s => { path = s; }));
        return path;
    }

    /// <summary>
    /// This is the only route to the private GetErrorMessage import.
    /// </summary>
    public static string ErrorMessage()
    {
        string message = null;
        GetErrorMessage(new StringCallback(s => { message = s; }));
        return message;
    }

    /// <summary>
    /// A C# struct has sequential layout by default, so these four ints sit in declaration order,
    /// matching what native code writes.
    /// </summary>
    public struct BufferSizeRange
    {
        public int MinimumSize;
        public int MaximumSize;
        public int GranularitySize;
        public int PreferredSize;
    }
}
