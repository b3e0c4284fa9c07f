/// <summary>
/// A rack object taking part in solo: soloed, and whether solo control (mute when another object
/// is soloed) is on. Plug-in hosts and media players give these through their own members.
/// </summary>
public interface IPluginHostRoutable
{
    bool GetSoloEnabled() => this is PluginHost plugin ? plugin.__n093b196472beccbe064f86f3() : this is MediaPlayerRack player && player.Solo;

    void SetSoloEnabled(bool value)
    {
        if (this is PluginHost plugin)
            plugin.__nbb852997e54d0c8e3405192a(value);
        else if (this is MediaPlayerRack player)
            player.Solo = value;
    }

    bool GetSoloControlEnabled() => this is PluginHost plugin ? plugin.__n137c1e99a2edaaf005e7e4df() : this is MediaPlayerRack player && player.SoloControl;
}
