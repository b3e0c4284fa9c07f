using System;
using System.Collections.Generic;

/// <summary>
/// A placeholder source that is always disabled, has no items and throws for item queries.
/// </summary>
internal sealed class DefaultBindingSource : IBindingSource
{
	public DefaultBindingSource()
	{
	}

	public IEnumerable<string> GetItems()
	{
		yield break;
	}

	public string GetLabel()
	{
		return Localizer.Localize(StringTable2.cca(-1952128770));
	}

	public bool IsEnabled()
	{
		return false;
	}

	public bool IsVisible()
	{
		return true;
	}

	public string GetTitle()
	{
		return StringTable2.cca(-1952128849);
	}

	public BindingSource CreateBinding(int[] indices)
	{
		// Each call returns a new keyboard command source wrapping this one.
		return new KeyboardCommandSource(this);
	}

	public string GetItemValue(int index, int subIndex)
	{
		throw new NotSupportedException();
	}

	public int GetPriority()
	{
		return 0;
	}

	public string GetItemName(int index)
	{
		throw new NotSupportedException();
	}

	public IEnumerable<int> GetItemIndexes(int index)
	{
		throw new NotSupportedException();
	}
}
