/// <summary>
/// Platform of a module file, from AudioEngine.GetModulePlatform. None: not a loadable module;
/// any value other than None and X64 is a 32-bit module.
/// </summary>
public enum ToolKind
{
    None = 0,
    X64 = 2,
}
