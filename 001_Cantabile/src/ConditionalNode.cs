/*
 * Expression node that picks one of two branches by testing a condition. WriteBody prints a header
 * line and then the three child nodes one level deeper.
 */
using System;

sealed class ConditionalNode : ExpressionFilterBase
{
	public ExpressionFilterBase condition;
	public ExpressionFilterBase whenTrue;
	public ExpressionFilterBase whenFalse;

	public ConditionalNode(StateLocator location, ExpressionFilterBase condition, ExpressionFilterBase whenTrue, ExpressionFilterBase whenFalse) : base(location)
	{
		this.condition = condition;
		this.whenTrue = whenTrue;
		this.whenFalse = whenFalse;
	}

	public override object Evaluate(ContextStack context)
	{
		// Only the selected branch is evaluated, so the other branch's side effects never run.
		if (condition.TryEvaluate(context))
			return whenTrue.Evaluate(context);
		return whenFalse.Evaluate(context);
	}

	internal override void WriteBody(int indent)
	{
		IndentedWriter2.WriteIndented(indent, StringTable2.Get(-1951925118), Array.Empty<object>());
		condition.WriteBody(indent + 1);
		whenTrue.WriteBody(indent + 1);
		whenFalse.WriteBody(indent + 1);
	}
}
