internal sealed class ListItemSwapAction : ReversibleAction<RackDocument>
{
    private RoutableObject m_target;
    private int m_indexA;
    private int m_indexB;

    public ListItemSwapAction(RoutableObject target, int indexA, int indexB)
    {
        m_target = target;
        m_indexA = indexA;
        m_indexB = indexB;
    }

    /// <summary>
    /// Revert moves the route back, from the target index to the original one.
    /// </summary>
    public override void Apply(RackDocument doc)
    {
        m_target.GetRoutes().Move(m_indexA, m_indexB);
    }

    public override void Revert(RackDocument doc)
    {
        m_target.GetRoutes().Move(m_indexB, m_indexA);
    }
}
