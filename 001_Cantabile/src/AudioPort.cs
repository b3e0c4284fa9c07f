/*
 * Holds a port's channel assignment blocks and an all-or-selected flag, and exposes the blocks to
 * generic channel-collection code through IChannelCollection. The flag is stored as a bool and
 * saved as the string Kind; IsInput and IsAll both report it.
 */
using System.Collections.Generic;
using System.Linq;

public sealed class AudioPort : MonitorItemBase, IChannelCollection, ConnectionItem
{
    PluginHost _parent;
    bool _all;

    [Configurable("channels")]
    List<AssignmentBlock> _channels = new List<AssignmentBlock>();

    public AudioPort() { }

    public AudioPort(bool all)
    {
        _all=all;
    }

    public PluginHost GetParent { get { return _parent; } }

    public void SetParent(PluginHost parent)
    {
        _parent = parent;
    }

    /// <summary>
    /// Returns the live list, so changes made through it change this port's channels.
    /// </summary>
    public List<AssignmentBlock> GetChannels()
    {
        return _channels;
    }

    [Configurable("kind")]
    public string Kind
    {
        get { return _all ? "all" : "selected"; }
        // Only the exact string "all" sets the flag. Any other value, including null or "All",
        // clears it.
        set { _all = (value == "all"); }
    }

    public bool IsReadOnly { get { return false; } }

    public override bool IsRunning() { return false; }

    public bool IsAll { get { return _all; } }

    public override bool IsInput() { return _all; }

    // Input port (all) rather than output port
    public bool __ne097eceea17289181e32b985() => _all;

    /// <summary>
    /// The new block is not added to _channels; it joins the list only through SetItems.
    /// </summary>
    public ConfigurationBase CreateItem()
    {
        return new AssignmentBlock();
    }

    IEnumerable<ConfigurationBase> IChannelCollection.GetItems()
    {
        return _channels;
    }

    void IChannelCollection.SetItems(IEnumerable<ConfigurationBase> items)
    {
        // The list is cleared before the items are cast, so a failing cast leaves it without its
        // previous contents.
        this._channels.Clear();
        this._channels.AddRange(items.Cast<AssignmentBlock>());
    }

    public bool IsVisible { get { return true; } }

    public bool IsDirty { get { return false; } }

    public bool IsValid { get { return false; } }
}
