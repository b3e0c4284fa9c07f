/// <summary>
/// Holds a condition with a then-branch and an optional else-branch. WriteBody prints each labelled
/// part one indent level deeper than the node, and AttachTarget evaluates the condition against the
/// context stack and forwards attachment to the matching branch, or to none when the condition is
/// false and no else-branch exists.
/// </summary>
internal sealed class ConditionalNode2 : CompositeNode
{
    public ExpressionFilterBase Condition;
    public CompositeNode ThenNode;
    public CompositeNode ElseNode;

    internal ConditionalNode2(StateLocator a) : base(a)
    {
    }
    internal override void WriteBody(int a)
    {
        IndentedWriter2.WriteIndented(a, StringTable2.cca(-1951924947), new object[0]);
        this.Condition.WriteBody(a + 1);
        IndentedWriter2.WriteIndented(a, StringTable2.cca(-1951924953), new object[0]);
        this.ThenNode.WriteBody(a + 1);
        if (this.ElseNode != null)
        {
            IndentedWriter2.WriteIndented(a, StringTable2.cca(-1951924935), new object[0]);
            this.ElseNode.WriteBody(a + 1);
        }
    }
    internal override void AttachTarget(ContextStack a)
    {
        if (this.Condition.TryEvaluate(a))
        {
            this.ThenNode.AttachTarget(a);
        }
        else if (this.ElseNode != null)
        {
            this.ElseNode.AttachTarget(a);
        }
    }
}
