using System.Collections.Generic;

/// <summary>
/// Editable, uncached source that never yields items.
/// </summary>
sealed class ItemSource : IBindingSource
{
	public ItemSource()
	{
	}

	public IEnumerable<string> __n9b169f024526e1b0b79ed45e()
	{
		// Empty sequence, consistent with GetCount returning zero.
		yield break;
	}

	public string __n85c92a235eb4ba2cc6043d49()
	{
		return Localizer.Localize("View Scenes");
	}

	public bool __n7b1c92a38126d36a3ff79155()
	{
		return false;
	}

	public bool __nc33d0a79aac608246642db13()
	{
		return true;
	}

	public string __nd289ea480e73ac87b084f36e()
	{
		return "ViewScenesAndSequencesDockStyle";
	}

	public BindingSource __n934dbc3c738c3946ac501a42(int[] a)
	{
		// The index array is ignored.
		return new ScrollBindings(this);
	}

	public int __n0dcb05221b0b32f18cd81cb6()
	{
		return 0;
	}
}
