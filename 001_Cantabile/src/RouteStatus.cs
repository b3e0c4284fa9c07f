/// <summary>
/// Status of a route shown on its row: an error flag gives Error, a source or target that is
/// not available gives Warning, otherwise Active while enabled and Idle when disabled.
/// </summary>
public enum RouteStatus
{
    Idle,
    Active,
    Warning,
    Error,
}
