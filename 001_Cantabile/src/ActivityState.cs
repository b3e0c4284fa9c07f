/// <summary>
/// Activity shown by an indicator; the value indexes the indicator's images (off, partial, on).
/// </summary>
public enum ActivityState
{
    None = 0,
    Idle = None,
    Partial = 1,
    Active = 2,
}
