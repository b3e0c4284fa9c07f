/// <summary>
/// Undoable step on a list's items: Apply calls Move from indexA to indexB, and Revert calls it
/// with the indices reversed. Both ignore the document argument.
/// </summary>
internal sealed class SwapItemsCommand : ReversibleAction<RackDocument>
{
    ItemList m_list;
    int m_indexA;
    int m_indexB;

    public SwapItemsCommand(ItemList list, int indexA, int indexB)
    {
        SetName(Localizer.Localize(StringTable2.Get(-1951938787)));
        m_list = list;
        m_indexA = indexA;
        m_indexB = indexB;
    }

    public override void Apply(RackDocument document)
    {
        m_list.GetItems().Move(m_indexA, m_indexB);
    }

    public override void Revert(RackDocument document)
    {
        m_list.GetItems().Move(m_indexB, m_indexA);
    }
}
