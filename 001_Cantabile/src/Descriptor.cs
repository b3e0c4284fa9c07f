using System.Runtime.InteropServices;

/// <summary>
/// What a loaded VST2 plug-in reports about itself, from CoreInterop.Vst2Plugin_GetPluginInfo.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct Descriptor
{
    public PluginCategory Category;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string Vendor;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string Product;
}
