/// <summary>
/// A list view whose auto-scroll behaviour can be chosen from a menu.
/// </summary>
public interface AutoScrollSettings
{
    AutoScrollBehaviour GetAutoScrollBehaviour();
    void SetAutoScrollBehaviour(AutoScrollBehaviour value);
}
