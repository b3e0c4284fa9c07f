using System.Collections.Generic;

/// <summary>
/// A group of channel routings shown in the routing panel: a port of a plug-in, rack or media
/// player, or an engine router/routing group. The Is*/Has* answers say which fields the group
/// uses; a mixer channel group gives them through its own properties.
/// </summary>
public interface IChannelCollection
{
    string Name { get; set; }

    string Aliases { get; set; }

    bool Enabled { get; set; }

    bool Default { get; set; }

    IEnumerable<ConfigurationBase> GetItems();

    void SetItems(IEnumerable<ConfigurationBase> items);

    ConfigurationBase CreateItem();

    // Input (primary) rather than output group
    bool IsPrimary() => this is AudioPort port ? port.IsAll : this is MixerChannelBase mixer && mixer.IsMidiModule;

    // Has a default flag
    bool IsMonoChannel() => this is MixerChannelBase mixer && mixer.IsMonoChannel;

    // Has aliases
    bool IsVisibleInUi() => this is MixerChannelBase mixer && mixer.IsVisibleInUi;

    // Has an enabled flag
    bool RequiresSave() => this is MixerChannelBase mixer && mixer.RequiresSave;

    bool IsRack() => false;

    bool HasDefault() => IsMonoChannel();

    bool __ne097eceea17289181e32b985() => IsPrimary();
}
