/*
 * A node holding literal text: AttachTarget writes it unchanged to the stack's writer, while
 * WriteBody emits it through an indented format after three string replacements.
 */
using System;

// A node that outputs a piece of text
internal sealed class TextNode : TargetBase
{
    string m_Text;

    internal TextNode(StateLocator locator, string text) : base(locator)
    {
        m_Text = text;
    }

    internal override void WriteBody(int indent)
    {
        // The replacements run in order, so each one works on the output of the one before.
        IndentedWriter2.WriteIndented(indent, StringTable2.cca(-1951924915), new object[]
        {
            m_Text.Replace(StringTable2.cca(-1952101417), StringTable2.cca(-1951924393))
                  .Replace(StringTable2.cca(-1951924872), StringTable2.cca(-1951924415))
                  .Replace(StringTable2.cca(-1951924880), StringTable2.cca(-1951924388))
        });
    }

    internal override void AttachTarget(ContextStack stack)
    {
        stack.GetWriter().Write(m_Text);
    }
}
