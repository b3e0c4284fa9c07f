/// <summary>
/// A view that has a title, e.g. for naming the target of a menu command.
/// </summary>
public interface ITitled
{
    string GetTitle();
}
