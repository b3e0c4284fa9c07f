/// <summary>
/// How the engine scales plug-in editor windows; passed through to the native side as its number.
/// </summary>
public enum PluginDpiMode
{
}
