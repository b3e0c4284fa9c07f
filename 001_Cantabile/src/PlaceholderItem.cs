/// <summary>
/// Label attribute whose label is the fixed text "Placeholder".
/// </summary>
internal sealed class PlaceholderItem : LabelAttribute
{
    public PlaceholderItem()
        : base("Placeholder")
    {
    }
}
