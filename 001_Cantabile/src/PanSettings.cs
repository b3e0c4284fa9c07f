/*
 * Builds one pan entry from a settings node. The index becomes sequenceNumber, "Path" becomes the
 * name, and "Keypress" becomes the placement.
 */
using Cantabile;

internal sealed class PanSettings
{
    public int displayIndex;
    public int sequenceNumber;
    public string panName;
    public PanPlacement panPlacement;

    public PanSettings(int index, SettingsNode json)
    {
        panName = json.GetValue<string>("Path", null);
        sequenceNumber = index;
        var keypress = json.GetValue<int>("Keypress", 0);
        switch (keypress)
        {
            case 1:
                panPlacement = PanPlacement.LeftPan;
                break;
            case 2:
                panPlacement = PanPlacement.RightPan;
                break;
            // A missing key reads as 0 and lands here as None, as does any value other than 1 or
            // 2.
            default:
                panPlacement = PanPlacement.None;
                break;
        }
    }
}
