/// <summary>
/// Bound and Unbound look the same in the editor; Broken (a bound binding whose source is gone)
/// gets an overlay.
/// </summary>
public enum BindingStatus
{
    Normal,
    Disabled,
    Unresolved,
    Bound = Normal,
    Unbound = Disabled,
    Broken = Unresolved,
}
