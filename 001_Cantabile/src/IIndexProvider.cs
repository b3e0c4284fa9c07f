/// <summary>
/// Choices of an enumerated binding parameter that can also be shown in short form and typed in.
/// ParseIndex throws on text that is not a valid choice.
/// </summary>
public interface IIndexProvider : IndexProviderBase
{
    string FormatIndexLabel(int index);
    int ParseIndex(string text);

    string GetText(int index) => FormatIndexLabel(index);
}
