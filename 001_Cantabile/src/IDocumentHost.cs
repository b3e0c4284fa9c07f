/// <summary>
/// A view that shows a rack or song document.
/// </summary>
public interface IDocumentHost
{
    RackDocument GetDocument();
}
