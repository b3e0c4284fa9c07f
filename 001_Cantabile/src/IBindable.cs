/// <summary>
/// A binding source whose points can offer a list of choices (for example states or songs).
/// </summary>
public interface IBindable
{
    /// <summary>Choices for a point, or null when it has none.</summary>
    IIndexProvider GetIndexProvider(int id);
}
