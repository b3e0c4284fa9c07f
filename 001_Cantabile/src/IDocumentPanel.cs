/// <summary>
/// A panel or control that accepts typed text (e.g. a program number or value typed on the
/// keyboard); returns false when the text does not apply.
/// </summary>
public interface IDocumentPanel
{
    bool AcceptTypedText(string text);
}
