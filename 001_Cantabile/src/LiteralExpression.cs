/// <summary>
/// Expression node holding a fixed value: Evaluate returns it whatever the context, and WriteBody
/// prints its ToString text at the given indent.
/// </summary>
internal sealed class LiteralExpression : ExpressionFilterBase {
    public object Value;

    public LiteralExpression(StateLocator locator, object value) : base(locator) {
        Value = value;
    }

    public override object Evaluate(ContextStack context) {
        return Value;
    }

    internal override void WriteBody(int indent) {
        IndentedWriter2.WriteIndented(indent, StringTable2.cca(-1951924421), new object[] { Value.ToString() });
    }
}
