/// <summary>
/// Named dialog messages. The program's own text is not part of this source tree, so each member
/// answers with text made from its name alone: the same name always gives the same text.
/// </summary>
public static class IDC
{
    static string Text(string name)
    {
        return "#" + name;
    }

    public static string themename_invalid => Text("themename_invalid");
}
