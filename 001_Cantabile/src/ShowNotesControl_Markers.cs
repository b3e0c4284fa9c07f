/*
 * Provides single-string get and set helpers over a ChannelBase's string-list properties. Also
 * provides a serializer node that evaluates its first child and, when that yields a value,
 * attaches its second child with that value pushed on the context stack.
 */
using System;
using System.Collections.Generic;

internal static class PropertyBagExtensions
{
    public static string GetSingleString(this ChannelBase s, object property)
    {
        List<string> list = s.ReadMidiDevices(property);
        string result;
        // Only a list of exactly one entry yields a string. A null, empty or multi-entry list such
        // as ["a", "b"] returns null.
        if (list != null && list.Count == 1)
        {
            result = list[0];
        }
        else
        {
            result = null;
        }

        return result;
    }

    public static void SetSingleString(this ChannelBase s, object property, string value)
    {
        if (value == null)
        {
            s.WriteMidiDevices(property, null);
        }
        else
        {
            // A non-null value is wrapped in a one-element list, the only shape GetSingleString
            // reads back as a string.
            s.WriteMidiDevices(property, new List<string>
            {
                value
            });
        }
    }
}

internal sealed class CompositeNodeSerializer : TargetBase
{
    // Fields
    public ExpressionFilterBase firstChild;
    public CompositeNode secondChild;

    internal CompositeNodeSerializer(StateLocator locator) : base(locator)
    {
    }

    internal override void WriteBody(int indent)
    {
        IndentedWriter2.WriteIndented(indent, StringTable2.cca(-1951924773), Array.Empty<object>());
        this.firstChild.WriteBody(indent + 1);
        IndentedWriter2.WriteIndented(indent, StringTable2.cca(-1951924786), Array.Empty<object>());
        this.secondChild.WriteBody(indent + 1);
    }

    internal override void AttachTarget(ContextStack stack)
    {
        object value;
        try
        {
            value = this.firstChild.Evaluate(stack);
            // A null result or a SerializationException ends the call without touching the stack,
            // so the second child is not attached.
            if (value == null)
            {
                return;
            }
        }
        catch (SerializationException)
        {
            return;
        }

        // The value sits on top of the stack only while the second child attaches. The pop returns
        // the stack to its depth on entry.
        stack.Push(value);
        this.secondChild.AttachTarget(stack);
        stack.Pop();
    }
}
