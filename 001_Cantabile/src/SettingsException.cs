/// <summary>
/// Attribute subclass that passes one fixed string from StringTable2 to the LabelAttribute
/// constructor.
/// </summary>
internal sealed class SettingsException : LabelAttribute
{
    public SettingsException() : base(StringTable2.cca(-1952114776))
    {
    }
}
