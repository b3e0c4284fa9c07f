/// <summary>
/// Undoable insertion of a Connection into the route list of mgr. An index of -1 means append and
/// is fixed to the list's count at construction, so Revert removes from that same position.
/// </summary>
sealed class InsertEntryAction : ReversibleAction<RackDocument>
{
    private RoutableObject m_mgr;
    private Connection m_ar;
    private int m_index;

    public InsertEntryAction(RoutableObject mgr, Connection ad, int index)
    {
        if (index == -1)
            index = mgr.GetRoutes().Count;

        SetName(Localizer.Localize(StringTable2.Get(-1952155185)));
        m_mgr = mgr;
        m_ar = ad;
        m_index = index;
    }


    public override void Apply(RackDocument settings)
    {
        m_mgr.GetRoutes().Insert(m_index, m_ar);
    }

    public override void Revert(RackDocument settings)
    {
        m_mgr.GetRoutes().RemoveAt(m_index);
    }
}
