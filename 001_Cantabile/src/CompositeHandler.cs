/*
 * Groups reversible actions so they act as one: Apply runs the children in insertion order, and
 * Revert walks them backwards so the last one applied is undone first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class CompositeHandler<T> : ReversibleAction<T>
{
	private List<ReversibleAction<T>> _children = new List<ReversibleAction<T>>();

	public CompositeHandler(string name)
		: base(name)
	{
	}

	public void AddChild(ReversibleAction<T> child)
	{
		_children.Add(child);
	}

	public ReversibleAction<T> GetLastChild()
	{
		if (_children.Count > 0)
			return _children[_children.Count - 1];
		// An empty composite returns null rather than throwing.
		return null;
	}

	public override void Apply(T value)
	{
		_children.ForEach(child => child.Apply(value));
	}

	public override void Revert(T value)
	{
		EnumerableExtensions2.ForEach(Enumerable.Reverse(_children), child => child.Revert(value));
	}

	public override bool CanApply()
	{
		// An empty composite reports false, and one applicable child is enough for true.
		return _children.Any(child => child.CanApply());
	}

	internal override void CollectInto(List<ReversibleAction<T>> list)
	{
		// Pre-order: the composite comes before all its descendants in the flattened list.
		list.Add(this);
		foreach (ReversibleAction<T> child in _children)
		{
			child.CollectInto(list);
		}
	}
}
