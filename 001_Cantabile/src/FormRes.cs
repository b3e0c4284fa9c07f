/// <summary>
/// Named image resources of the licence pages.
/// The program's own text is not part of this source tree, so each member answers with text
/// made from its name alone: the same name always gives the same text.
/// </summary>
public static class FormRes
{
    static string Text(string name)
    {
        return "#" + name;
    }

    public static string Key => Text("Key");
}
