/// <summary>
/// Label attribute whose constructor fixes the label text to "Default".
/// </summary>
internal sealed class DefaultPage : LabelAttribute
{
    public DefaultPage() : base("Default")
    {
    }
}
