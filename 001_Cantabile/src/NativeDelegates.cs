using System;
using System.Runtime.InteropServices;

// Callbacks handed to the native engine (CoreInterop). Strings come as UTF-16. A delegate the
// native side keeps after the call must stay referenced by its owner.

[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
public delegate void StringCallback(string value);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void IntCallback(int value);

/// <summary>
/// length bytes at data, valid only during the call.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void ByteBuffer(int length, IntPtr data);

[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
public delegate void ChannelEnumerator(int index, string name);

[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
public delegate void AudioDriverEnumerator(AudioDriverHost type, string id, string name);

/// <summary>
/// Parsed bytes (length at data, valid only during the call) and the parser's message.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
public delegate void DataReceiver(int length, IntPtr data, string message);

[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
public delegate void MacroResult(string value, string message);

[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
public delegate void DescriptorCallback(Descriptor descriptor);

[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
public delegate void ChannelDetailCallback(ChannelDetail detail);

[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
public delegate void ItemCallback(ItemInfo item);

[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
public delegate void PluginClassCollector(PluginDescriptor descriptor);

[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
public delegate void AudioPortInfo(ParameterInfo2 info);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void MidiEventCallback(MidiEvent midiEvent);

/// <summary>
/// Asked while the UI is blocked whether a window message may still be handled.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
[return: MarshalAs(UnmanagedType.I1)]
public delegate bool UIBlockFilter(IntPtr hwnd, uint message);
