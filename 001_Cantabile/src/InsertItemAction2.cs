/// <summary>
/// Undoable insertion of a PlaylistItem into an ItemList at a fixed index, selecting the new entry.
/// Revert removes the entry at that index but makes no change to the selection.
/// </summary>
sealed class InsertItemAction2 : ReversibleAction<RackDocument>
{
    private ItemList m_mgr;
    private PlaylistItem m_binding;
    private int m_index;

    public InsertItemAction2(ItemList mgr, int index, PlaylistItem ip)
    {
        SetName(Localizer.Localize(StringTable2.Get(-1951938850)));
        m_mgr = mgr;
        m_binding = ip;
        m_index = index;
    }


    public override void Apply(RackDocument settings)
    {
        m_mgr.GetItems().Insert(m_index, m_binding);
        m_mgr.SetSelectedItem(m_index, true);
    }

    public override void Revert(RackDocument settings)
    {
        m_mgr.GetItems().RemoveAt(m_index);
    }
}
