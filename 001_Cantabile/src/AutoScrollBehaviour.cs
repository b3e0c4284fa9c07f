/// <summary>
/// Where the auto-scrolled list puts the current item.
/// </summary>
public enum AutoScrollBehaviour
{
    NearTop,
    NearMiddle,
    AwayFromEdges,
    Visible,
}
