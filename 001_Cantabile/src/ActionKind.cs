/// <summary>
/// Solo group of a routable object, also shown by StateButton: soloed points up, muted (another
/// object is soloed) points down, unsoloed (solo available, none active) is indeterminate.
/// </summary>
public enum ActionKind
{
    None = 0,
    Soloed = 1,
    Muted = 2,
    Unsoloed = 3,
    NavigateUp = Soloed,
    NavigateDown = Muted,
    Indeterminate = Unsoloed,
}
