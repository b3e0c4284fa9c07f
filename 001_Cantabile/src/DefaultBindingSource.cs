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

	public IEnumerable<string> __n9b169f024526e1b0b79ed45e()
	{
		yield break;
	}

	public string __n85c92a235eb4ba2cc6043d49()
	{
		return Localizer.Localize(StringTable2.cca(-1952128770));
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
		return StringTable2.cca(-1952128849);
	}

	public BindingSource __n934dbc3c738c3946ac501a42(int[] indices)
	{
		// Each call returns a new keyboard command source wrapping this one.
		return new KeyboardCommandSource(this);
	}

	public string __nbd824af3c355cc4531522082(int index, int subIndex)
	{
		throw new NotSupportedException();
	}

	public int __n0dcb05221b0b32f18cd81cb6()
	{
		return 0;
	}

	public string __n76a298253528f84c9280ebb9(int index)
	{
		throw new NotSupportedException();
	}

	public IEnumerable<int> __n5858dddef8a5a5ed474e5e2b(int index)
	{
		throw new NotSupportedException();
	}
}
