/// <summary>
/// Named strings of the colour preset file (its extension doubles as the routing clipboard
/// format). The program's own text is not part of this tree: each member answers with text made
/// from its name alone.
/// </summary>
public static class ColourPresetFile
{
    static string Text(string name)
    {
        return "#" + name;
    }

    public static string ColourPresetFile_Extension => Text("ColourPresetFile_Extension");
}
