/// <summary>
/// Label attribute whose text comes from a fixed string-table entry.
/// </summary>
internal sealed class PlaceholderEntry : LabelAttribute
{
    public PlaceholderEntry() : base(StringTable2.cca(-1951956367))
    {
    }
}
