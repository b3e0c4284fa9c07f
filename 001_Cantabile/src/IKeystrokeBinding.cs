/// <summary>
/// A binding source whose points fire on events described by a parameter string (a key, a
/// transport position or range, an expression) rather than by value changes.
/// </summary>
public interface IKeystrokeBinding
{
    void AddListener(int id, string parameter, ITriggerable listener);

    /// <summary>Removes every registration of the listener.</summary>
    void RemoveListener(ITriggerable listener);
}
