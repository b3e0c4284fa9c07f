using System;
using System.Runtime.InteropServices;

/// <summary>
/// One plug-in class of a VST3 module, from CoreInterop.Vst3Plugin_enumerateClasses. Categories
/// is a '|'-separated list.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct PluginDescriptor
{
    public Guid ClassId;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string Name;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string Vendor;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string Categories;
}
