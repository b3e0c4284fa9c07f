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
    /// Revert swaps the same two indices again; a swap is its own inverse, so the order of the pair
    /// does not matter.
    /// </summary>
    public override void Apply(RackDocument doc)
    {
        m_target.GetRoutes().Swap(m_indexA, m_indexB);
    }

    public override void Revert(RackDocument doc)
    {
        m_target.GetRoutes().Swap(m_indexB, m_indexA);
    }
}
