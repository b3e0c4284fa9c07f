using System.Runtime.InteropServices;

/// <summary>
/// Receives one name of a list the native engine enumerates; returning false stops the listing.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
[return: MarshalAs(UnmanagedType.I1)]
internal delegate bool axd(string name);
