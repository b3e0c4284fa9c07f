using System.Runtime.InteropServices;

/// <summary>
/// One plug-in inside a VST2 shell, from CoreInterop.Vst2Plugin_EnumShellPlugins: its id and name.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct ItemInfo
{
    public int Id;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string Name;
}
