/// <summary>
/// A port of a plug-in host that ConnectionCollector can find unused and remove: an audio port
/// (AudioPort) or a MIDI port (ProjectItem). IsRunning tells the MIDI ports apart.
/// </summary>
public interface ConnectionItem
{
    string Name { get; }

    PluginHost GetOwner() => (this as AudioPort)?.GetParent;

    PluginHost GetEndpoint() => GetOwner();

    bool IsRunning() => this is ProjectItem;
}
