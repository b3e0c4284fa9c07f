using System.Collections.Generic;

/// <summary>
/// Editable, uncached source that never yields items.
/// </summary>
sealed class ItemSource : IBindingSource
{
	public ItemSource()
	{
	}

	public IEnumerable<string> EnumerateItems()
	{
		// Empty sequence, consistent with GetCount returning zero.
		yield break;
	}

	public string GetTitle()
	{
		return Localizer.Localize("View Scenes");
	}

	public bool IsCacheable()
	{
		return false;
	}

	public bool IsEditable()
	{
		return true;
	}

	public string GetDescription()
	{
		return "ViewScenesAndSequencesDockStyle";
	}

	public BindingSource CreateReader(int[] a)
	{
		// The index array is ignored.
		return new ScrollBindings(this);
	}

	public int GetCount()
	{
		return 0;
	}
}
