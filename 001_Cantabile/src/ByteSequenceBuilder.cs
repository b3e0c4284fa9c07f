/*
 * Parses a text of expressions once and, on each Build, evaluates them in order into a byte array.
 * Expressions that yield a key-value entry declare a variable visible to the later ones. Every
 * other result is flattened into bytes by AppendValue, which handles numbers, strings, byte
 * sequences, pattern text and nested collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

sealed class ByteSequenceBuilder
{
    private LayeredSettings variables;
    private List<BindingExpression> expressions = new List<BindingExpression>();

    public ByteSequenceBuilder(string text)
    {
        // Whitespace, semicolons and commas between expressions are skipped. Every other character
        // starts an expression, parsed from the shared position with declarations allowed.
        int position = 0;
        while (position < text.Length)
        {
            if (char.IsWhiteSpace(text[position]) || text[position] == ';' || text[position] == ',')
            {
                position++;
            }
            else
            {
                var expression = new BindingExpression((string)null);
                expression.SetDeclarationAllowed(true);
                expression.ParsePartial(text, ref position);
                expressions.Add(expression);
            }
        }
    }

    public byte[] Build(DynamicBinderBase context)
    {
        // A fresh scope is built on each call and layered over the context, so variables declared
        // in one Build are gone in the next.
        variables = new LayeredSettings();
        variables.AddChild(StringTable2.Lookup(-1951931358), context, true);

        var bytes = new List<byte>();
        foreach (var expression in expressions)
        {
            var result = expression.Evaluate(variables);
            var entry = result as KeyValueEntry;
            if (entry != null)
                variables.SetValue(entry.GetKey(), entry.GetValue());
            else
                AppendValue(bytes, result, variables);
        }
        return bytes.ToArray();
    }

    public static void AppendValue(List<byte> bytes, object value, DynamicBinderBase context)
    {
        if (value == null)
            return;

        // Numeric, char and bool values add one byte each. Convert.ChangeType rounds floating
        // values and throws OverflowException for anything outside 0 to 255, such as 300.
        switch (Type.GetTypeCode(value.GetType()))
        {
            case TypeCode.Boolean:
                bytes.Add((byte)((bool)value ? 1 : 0));
                break;

            case TypeCode.Char:
            case TypeCode.Byte:
            case TypeCode.Int16:
            case TypeCode.UInt16:
            case TypeCode.Int32:
            case TypeCode.UInt32:
            case TypeCode.Int64:
            case TypeCode.UInt64:
            case TypeCode.Single:
            case TypeCode.Double:
                bytes.Add((byte)Convert.ChangeType(value, typeof(byte)));
                break;
        }

        // A byte[] is copied as it is. An int[] is not an IEnumerable<byte>, so it falls through
        // to the per-item recursion at the end.
        var byteSequence = value as IEnumerable<byte>;
        if (byteSequence != null)
        {
            bytes.AddRange(byteSequence);
            return;
        }

        var text = value as string;
        if (text != null)
        {
            // ASCII encoding gives one byte per character, so "AB" becomes 65, 66.
            bytes.AddRange(Encoding.ASCII.GetBytes(text));
            return;
        }

        var wrapper = value as StringWrapper;
        if (wrapper != null)
        {
            // Slots are handed out from 1 upward as the callback finds names in the context. Names
            // the context lacks get no slot.
            byte slot = 1;
            var encoder = new BitPatternMatcher();
            encoder.outputBits = new uint[256];
            encoder.MissingVariableCallback = name =>
            {
                object variableValue;
                if (context != null && context.TryGetChildValue(name, out variableValue))
                {
                    encoder.outputBits[slot] = (uint)Convert.ChangeType(variableValue, typeof(uint));
                    encoder.AddVariable(name, slot);
                    slot++;
                }
            };
            encoder.SetPattern(wrapper.GetText());
            if (encoder.GetError() != null)
                throw new InvalidOperationException(string.Format(StringTable2.Lookup(-1951931187), encoder.GetError()));

            bytes.AddRange(encoder.ExtractValues());
        }

        var sequence = value as IEnumerable;
        if (sequence != null)
        {
            foreach (var item in sequence)
                AppendValue(bytes, item, context);
        }
    }
}
