using System;

/// <summary>
/// An object with a MIDI filter chain that the MIDI filter dialog edits (a MIDI route or a
/// filter port). The dialog closes when the object goes away and follows its name.
/// </summary>
public interface FilterDocument : IDescribable
{
    ChannelGroup GetMidiFilter();

    ChannelGroup GetChannelGroup() => GetMidiFilter();

    void AddNameChangedHandler(Action handler) => (this as ProjectItem)?.AddNameChanged(handler);
    void RemoveNameChangedHandler(Action handler) => (this as ProjectItem)?.RemoveNameChanged(handler);

    // The object was closed or removed from its owner
    void AddModifiedHandler(Action handler)
    {
        if (this is Connection route)
            route.AddClosedHandler(handler);
        else
            (this as ProjectItem)?.AddOwnerCleared(handler);
    }

    void RemoveModifiedHandler(Action handler)
    {
        if (this is Connection route)
            route.RemoveClosedHandler(handler);
        else
            (this as ProjectItem)?.RemoveOwnerCleared(handler);
    }
}
