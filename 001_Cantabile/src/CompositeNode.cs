/*
 * Groups child targets so they are written and attached as one unit: WriteBody emits a Splitter
 * block that wraps each child's body one indent level deeper, and AttachTarget passes the same
 * context stack to every child in insertion order.
 */
using System.Collections.Generic;

class CompositeNode : TargetBase
{
    List<TargetBase> children = new List<TargetBase>();

    internal CompositeNode(StateLocator locator) : base(locator)
    {
    }

    internal void AddChild(TargetBase child)
    {
        this.children.Add(child);
    }

    internal override void WriteBody(int indent)
    {
        IndentedWriter2.WriteIndented(indent, "Splitter", new object[0]);
        foreach (var child in this.children)
        {
            child.WriteBody(indent + 1);
        }
        IndentedWriter2.WriteIndented(indent, "End Splitter", new object[0]);
    }

    internal override void AttachTarget(ContextStack stack)
    {
        foreach (var child in this.children)
        {
            child.AttachTarget(stack);
        }
    }
}
