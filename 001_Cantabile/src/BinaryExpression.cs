/// <summary>
/// Holds an operator and two operand expressions and evaluates them against a context stack,
/// short-circuiting logical and/or. WriteBody dumps it as an indented tree, with the operands one
/// level deeper than the operator.
/// </summary>
internal sealed class BinaryExpression : ExpressionFilterBase
{
    public BinaryOperator Operator;
    public ExpressionFilterBase Left;
    public ExpressionFilterBase Right;

    public BinaryExpression(StateLocator locator, BinaryOperator op, ExpressionFilterBase left, ExpressionFilterBase right)
        : base(locator)
    {
        Operator = op;
        Left = left;
        Right = right;
    }

    public override object Evaluate(ContextStack context)
    {
        switch (Operator)
        {
            case BinaryOperator.logical_and:
                // Right is not evaluated when Left is false, so its side effects are skipped.
                if (!Left.TryEvaluate(context))
                    return false;
                return Right.TryEvaluate(context);

            case BinaryOperator.logical_or:
                if (Left.TryEvaluate(context))
                    return true;
                return Right.TryEvaluate(context);

            default:
                // Other logical operators receive both operands' boolean results, with both sides
                // evaluated; all remaining operators get raw values from Evaluate.
                if (DynamicOperators2.IsLogicalOperator(Operator))
                    return DynamicOperators2.InvokeBinary(Operator, Left.TryEvaluate(context), Right.TryEvaluate(context));
                return DynamicOperators2.InvokeBinary(Operator, Left.Evaluate(context), Right.Evaluate(context));
        }
    }

    internal override void WriteBody(int indent)
    {
        IndentedWriter2.WriteIndented(indent, StringTable2.cca(-1951924458), new object[] { Operator.ToString() });
        Left.WriteBody(indent + 1);
        Right.WriteBody(indent + 1);
    }
}
