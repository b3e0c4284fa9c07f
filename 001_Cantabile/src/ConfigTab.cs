/// <summary>
/// Tab controller bound to one Rack, which it attaches as its source and returns as the current
/// source.
/// </summary>
sealed class ConfigTab : ControllerBase
{
    public ConfigTab(Rack rack)
    {
        _rack = rack;
        AttachSource(_rack, null);
    }

    public static string TabId = StringTable2.Get(-1952059632);

    protected override RackDocument CurrentSource() => _rack;

    public override string PrimaryText() => TabId;

    public override string SecondaryText() => Localizer.Localize(StringTable2.Get(-1952059646));

    private Rack _rack;
}
