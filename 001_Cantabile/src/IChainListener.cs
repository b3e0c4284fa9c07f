/// <summary>
/// Told when the document registry loads or unloads a chain document.
/// </summary>
public interface IChainListener
{
    // A document has been loaded
    void OnDocumentLoaded(RackDocument doc);

    // A document is being unloaded
    void OnDocumentUnloading(RackDocument doc);
}
