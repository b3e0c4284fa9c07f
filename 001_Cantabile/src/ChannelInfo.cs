/*
 * Presents one channel collection as read-only properties marked with Configurable keys. Each
 * getter reads the collection live, so nothing is cached.
 */
using System.Collections.Generic;
using System.Linq;

internal sealed class ChannelInfo
{
    private RoutingPanel.IRoutingHost host;
    private IChannelCollection collection;
    public ChannelInfo(RoutingPanel.IRoutingHost host, IChannelCollection collection)
    {
        // Initialisers
        this.host = host;
        this.collection = collection;
    }
    [Configurable("isInput")] public bool IsInput { get { return collection.__ne097eceea17289181e32b985(); } }
    /// <summary>
    /// Enabled is true only when RequiresSave is also true. In the same way, Default needs
    /// HasDefault, and Aliases is null unless IsVisibleInUi.
    /// </summary>
    [Configurable("enabled")] public bool Enabled { get { return collection.RequiresSave() && collection.Enabled; } }
    [Configurable("default")] public bool Default { get { return collection.HasDefault() && collection.Default; } }
    [Configurable("name")] public string Name { get { return collection.Name; } }
    [Configurable("aliases")] public string Aliases { get { return collection.IsVisibleInUi() ? collection.Aliases : null; } }
    [Configurable("channels")] public IEnumerable<MappingDescriptor> Channels
    {
        get
        {
            // The projection is lazy, so each enumeration builds new MappingDescriptor objects,
            // all sharing the same host.
            return collection.GetItems().Select(CreateMapping);
        }
    }
    private MappingDescriptor CreateMapping(ConfigurationBase configuration)
    {
        return new MappingDescriptor(host, configuration);
    }
}
