/*
 * Describes a binding source with no aliases and no index levels, whose only resolution is a new
 * KeyboardCommandSource wrapping itself. The index text, level name and level value queries throw
 * NotSupportedException, which matches the zero level count.
 */
using System;
using System.Collections.Generic;

internal sealed class DefaultBindingSource : IBindingSource
{
	public DefaultBindingSource()
	{
	}

	public IEnumerable<string> GetBindingAliases()
	{
		yield break;
	}

	public string GetBindingDisplayName()
	{
		return Localizer.Localize(StringTable2.cca(-1952128770));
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
		return StringTable2.cca(-1952128849);
	}

	/// <summary>
	/// The indices are ignored, and each call builds a separate KeyboardCommandSource.
	/// </summary>
	public BindingSource ResolveBindingPoints(int[] indices)
	{
		return new KeyboardCommandSource(this);
	}

	public string GetIndexValueText(int index, int subIndex)
	{
		throw new NotSupportedException();
	}

	public int GetIndexLevelCount()
	{
		return 0;
	}

	public string GetIndexLevelName(int index)
	{
		throw new NotSupportedException();
	}

	public IEnumerable<int> GetIndexLevelValues(int index)
	{
		throw new NotSupportedException();
	}
}
