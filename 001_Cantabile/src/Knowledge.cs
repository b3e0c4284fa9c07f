/// <summary>
/// Named texts of the licence and evaluation pages.
/// The program's own text is not part of this source tree, so each member answers with text
/// made from its name alone: the same name always gives the same text.
/// </summary>
public static class Knowledge
{
    static string Text(string name)
    {
        return "#" + name;
    }

    /// <summary>
    /// Purchase and update page address: the shell's "updateUrl" setting, which points at this
    /// machine unless changed.
    /// </summary>
    public static string UpdateUrl => AppHost.Shell != null ? AppHost.Shell.UpdateUrl : AppHost.DefaultUpdateUrl;

    public static string Cancel => Text("Cancel");
    public static string Manage => Text("Manage");
    public static string OK => Text("OK");
    public static string Purchase_ => Text("Purchase_");
    public static string Retry => Text("Retry");
    public static string Your_evaluation_is_expired => Text("Your_evaluation_is_expired");
}
