/// <summary>
/// An object of a song that can be picked as the session's current transport item (media
/// players, the metronome and the metronome sync track).
/// </summary>
public interface IViewModel
{
    // Identifier used to refer to the item (e.g. as the metronome's master transport id)
    string GetQualifiedName();

    string GetDisplayName();

    // The transport to follow while this item is current
    HostTransport GetTransport();

    // Called when the item stops being current
    void OnDeactivated();

    // Called when the item becomes current
    void OnActivated();
}
