/// <summary>
/// What the about panel shows for a licence: a heading, the line below it, and an action button
/// with the page it opens.
/// </summary>
public sealed class AboutInfo
{
    public string Heading;
    public string Detail;
    public string ActionText;
    public string ActionUrl;
}
