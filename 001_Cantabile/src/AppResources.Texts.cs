/// <summary>
/// Named texts of the item properties dialog and trigger slots.
/// The program's own text is not part of this source tree, so each member answers with text
/// made from its name alone: the same name always gives the same text.
/// </summary>
internal static partial class AppResources
{
    static string Text(string name)
    {
        return "#" + name;
    }

    public static string Aliases => Text("Aliases");
    public static string DefaultItem => Text("DefaultItem");
    public static string Enabled => Text("Enabled");
    public static string Folder => Text("Folder");
    public static string IncludeInMasterInputIndicator => Text("IncludeInMasterInputIndicator");
    public static string Name => Text("Name");
    public static string Rack => Text("Rack");
    public static string ShowInRackMonitor => Text("ShowInRackMonitor");
    public static string TriggerNumber => Text("TriggerNumber");
    public static string XNameCannotBeEmpty => Text("XNameCannotBeEmpty");
    public static string xNamedObjectProperties => Text("xNamedObjectProperties");
}
