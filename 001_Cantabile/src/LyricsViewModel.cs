/*
 * Defines an undoable action that applies and reverts a change on a context object and carries an
 * optional name, plus a concrete action that moves an entry within a rack document's object list
 * and undoes it by moving it back.
 */
using System.Collections.Generic;

public abstract class ReversibleAction<T0>
{
    string name;
    public abstract void Apply(T0 context);
    public abstract void Revert(T0 context);

    public ReversibleAction()
    {
    }

    public ReversibleAction(string name)
    {
        this.name = name;
    }

    public virtual string GetName()
    {
        return name;
    }

    protected virtual void SetName(string value)
    {
        name = value;
    }

    public virtual void Reset()
    {
    }

    public virtual bool CanApply()
    {
        return true;
    }

    /// <summary>
    /// Flatten starts from a fresh list and lets CollectInto fill it; the base implementation adds
    /// just this action.
    /// </summary>
    internal virtual void CollectInto(System.Collections.Generic.List<ReversibleAction<T0>> list)
    {
        list.Add(this);
    }

    public System.Collections.Generic.List<ReversibleAction<T0>> Flatten()
    {
        System.Collections.Generic.List<ReversibleAction<T0>> list = new System.Collections.Generic.List<ReversibleAction<T0>>();
        this.CollectInto(list);
        return list;
    }

}

internal sealed class ChannelSwapAction : ReversibleAction<RackDocument>
{
    private int fromIndex;
    private int toIndex;

    public ChannelSwapAction(int fromIndex, int toIndex)
    {
        this.fromIndex = fromIndex;
        this.toIndex = toIndex;
    }


    public override void Apply(RackDocument document)
    {
        document.GetObjects().Move(this.fromIndex, this.toIndex);
    }

    public override void Revert(RackDocument document)
    {
        // Revert moves from toIndex back to fromIndex, the reverse of the call Apply makes.
        document.GetObjects().Move(this.toIndex, this.fromIndex);
    }
}
