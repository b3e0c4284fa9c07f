/// <summary>
/// Command ids handled by the shell's command set.
/// </summary>
internal static class Commands
{
    public const string ShowRackInWorkspaceNetworkPalette = "view.showRackInWorkspace";
}
