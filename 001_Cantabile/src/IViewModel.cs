/// <summary>
/// An object of a song that can be picked as the session's current transport item (media
/// players, the metronome and the metronome sync track).
/// </summary>
public interface IViewModel
{
    // Identifier used to refer to the item (e.g. as the metronome's master transport id)
    string __na155cd8c11df9e12ada0a125();

    string GetDisplayName();

    // The transport to follow while this item is current
    HostTransport __n7d23cc72b56fa06b242692ea();

    // Called when the item stops being current
    void __n0026ab848d95e1f251fa32b2();

    // Called when the item becomes current
    void __n58c8b0c115d4e9efe78a8e02();

    string GetQualifiedName() => __na155cd8c11df9e12ada0a125();
}
