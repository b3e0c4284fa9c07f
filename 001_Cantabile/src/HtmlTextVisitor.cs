/*
 * Renders an expression's value into a context writer: a LabelHolder is written as-is, and any
 * other non-null value is HTML-encoded first. Null writes nothing.
 */
using System;
using System.Net;

internal sealed class HtmlTextVisitor : TargetBase
{
    private ExpressionFilterBase _item;

    internal HtmlTextVisitor(StateLocator chainLink, ExpressionFilterBase item) : base(chainLink)
    {
        _item = item;
    }

    internal override void WriteBody(int depth)
    {
        // Writes its own label line at the given depth, then the child expression one level
        // deeper.
        IndentedWriter2.WriteIndented(depth, StringTable2.cca(-1951924888), Array.Empty<object>());
        _item.WriteBody(depth + 1);
    }

    internal override void AttachTarget(ContextStack w)
    {
        object val = _item.Evaluate(w);
        if (val != null)
        {
            var note = val as LabelHolder;
            if (note != null)
                w.GetWriter().Write(note.ToString());
            else
                w.GetWriter().Write(System.Net.WebUtility.HtmlEncode(val.ToString()));
        }
    }
}
