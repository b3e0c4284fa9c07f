using System;
using System.Collections.Generic;

internal sealed class PropertyBag
{
	// Fields
	public Dictionary<string, object> Values = new Dictionary<string, object>();

	// Methods

	/// <summary>
	/// Get a value out of the data model
	/// </summary>
	public object GetValue(string a, object b)
	{
		object result;

		if (Values.TryGetValue(a, out result))
		{
			return result;
		}

		return b;
	}

	/// <summary>
	/// Get a reference type value out of the data model
	/// </summary>
	public T GetValue<T>(string a, T b) where T : class
	{
		object value;

		if (Values.TryGetValue(a, out value))
		{
			// A stored value that cannot be converted to T throws instead of returning the
			// default; the default is returned only when the key is absent.
			return (T) Convert.ChangeType(value, typeof(T));
		}

		return b;
	}

	public string GetString(string a, string b)
	{
		return GetValue<string>(a, b);
	}
}
