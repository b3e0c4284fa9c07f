using System.Runtime.InteropServices;

/// <summary>
/// Called by the native engine with a new level (or value) for one channel.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void ChannelLevelHandler(int index, float value);
