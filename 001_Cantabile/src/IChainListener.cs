/// <summary>
/// Told when the document registry loads or unloads a chain document.
/// </summary>
public interface IChainListener
{
    // A document has been loaded
    void __n38e1d4ea8f13dafaa1d28cae(RackDocument doc);

    // A document is being unloaded
    void __nb57c2ea81e9a23a378614ce1(RackDocument doc);
}
