/*
 * Builds LabelHolder objects from text that is either left unchanged, HTML-encoded with one extra
 * substitution, or URI-escaped as a data string.
 */
using System;
using System.Net;
using GuiKit;
using GuiKit.Forms;

internal sealed class EncodedTextFactory
{
    private ContextStack _context;

    public EncodedTextFactory(ContextStack context)
    {
        _context = context;
    }

    public LabelHolder CreateRaw(string text)
    {
        return new LabelHolder(text);
    }

    public LabelHolder CreateEncoded(string text)
    {
        // Replace runs on the HTML-encoded result, so it sees entities rather than the raw
        // characters.
        return CreateRaw(WebUtility.HtmlEncode(text).Replace(StringTable2.cca(-1952101417), StringTable2.cca(-1951926193)));
    }

    public LabelHolder CreateUriEscaped(string text)
    {
        return new LabelHolder(Uri.EscapeDataString(text));
    }
}
