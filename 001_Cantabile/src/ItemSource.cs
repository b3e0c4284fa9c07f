/*
 * Describes a binding source displayed as "View Scenes", with no aliases and zero index levels,
 * that can be bound as a target. Resolving binding points ignores the passed indices and returns a
 * new ScrollBindings wrapping this source.
 */
using System.Collections.Generic;

sealed class ItemSource : IBindingSource
{
	public ItemSource()
	{
	}

	public IEnumerable<string> GetBindingAliases()
	{
		yield break;
	}

	public string GetBindingDisplayName()
	{
		return Localizer.Localize("View Scenes");
	}

	public bool __n7b1c92a38126d36a3ff79155()
	{
		return false;
	}

	public bool CanBindAsTarget()
	{
		return true;
	}

	public string GetStoredName()
	{
		return "ViewScenesAndSequencesDockStyle";
	}

	public BindingSource ResolveBindingPoints(int[] a)
	{
		return new ScrollBindings(this);
	}

	public int GetIndexLevelCount()
	{
		return 0;
	}
}
