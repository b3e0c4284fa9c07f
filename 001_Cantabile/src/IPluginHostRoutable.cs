/// <summary>
/// A rack object taking part in solo: soloed, and whether solo control (mute when another object
/// is soloed) is on. Plug-in hosts and media players give these through their own members.
/// </summary>
public interface IPluginHostRoutable
{
    bool GetSoloEnabled() => this is PluginHost plugin ? plugin.GetSolo() : this is MediaPlayerRack player && player.Solo;

    void SetSoloEnabled(bool value)
    {
        if (this is PluginHost plugin)
            plugin.SetSolo(value);
        else if (this is MediaPlayerRack player)
            player.Solo = value;
    }

    bool GetSoloControlEnabled() => this is PluginHost plugin ? plugin.GetSoloControl() : this is MediaPlayerRack player && player.SoloControl;
}
