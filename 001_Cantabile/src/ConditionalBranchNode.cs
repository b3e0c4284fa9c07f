/*
 * Tree node holding a condition, a true branch and an optional false branch. WriteBody writes the
 * parts under labels, each one indent level deeper. AttachTarget evaluates the condition against
 * the context and passes the node and the value to a new LoopIterationState.
 */
using System;

internal sealed class ConditionalBranchNode : CompositeNode
{
    public bool isOptional;
    public ExpressionFilterBase condition;
    public CompositeNode trueBranch;
    public CompositeNode falseBranch;

    internal ConditionalBranchNode(StateLocator locator) : base(locator)
    {
    }

    internal override void WriteBody(int indent)
    {
        IndentedWriter2.WriteIndented(indent, StringTable2.cca(-1951924966), Array.Empty<object>());
        condition.WriteBody(indent + 1);
        IndentedWriter2.WriteIndented(indent, StringTable2.cca(-1951924981), Array.Empty<object>());
        trueBranch.WriteBody(indent + 1);
        if (falseBranch != null)
        {
            IndentedWriter2.WriteIndented(indent, StringTable2.cca(-1951924935), Array.Empty<object>());
            falseBranch.WriteBody(indent + 1);
        }
    }

    internal override void AttachTarget(ContextStack context)
    {
        object value;
        try
        {
            value = condition.Evaluate(context);
        }
        catch (SerializationException)
        {
            // If the condition throws a SerializationException, the call ends without running
            // anything.
            return;
        }

        var state = new LoopIterationState();
        state.Run(this, context, value);
    }
}
