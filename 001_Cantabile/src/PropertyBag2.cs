/*
 * String-keyed store for values of any type; the typed Set and Get overloads use the type's full
 * name as the key, so one value per type can be kept without naming a key.
 */
using System.Collections.Generic;
using System.Linq;

public sealed class PropertyBag2
{
	public PropertyBag2()
	{
		_data = new Dictionary<string, object>();
	}

	public PropertyBag2(PropertyBag2 other)
	{
		// A new dictionary is built, so later Set calls on either bag don't show up in the other.
		_data = other._data.ToDictionary(x => x.Key, x => x.Value);
	}

	public bool IsEmpty()
	{
		return _data.Count == 0;
	}

	public void MergeFrom(PropertyBag2 filter)
	{
		foreach (var kv in filter._data)
		{
			// Add throws on a key that is already present, so merging overlapping bags fails
			// instead of overwriting.
			_data.Add(kv.Key, kv.Value);
		}
	}

	public bool Contains(string key)
	{
		return _data.ContainsKey(key);
	}

	public void Set<T>(T value)
	{
		Set<T>(typeof(T).FullName, value);
	}

	public void Set<T>(string key, T value)
	{
		_data[key] = value;
	}

	public T Get<T>()
	{
		return Get<T>(typeof(T).FullName);
	}

	public T Get<T>(string key)
	{
		object o;
		// A missing key yields default(T), while a stored value of another type throws at the
		// cast.
		if (!_data.TryGetValue(key, out o))
			return default(T);

		return (T)o;

	}

	Dictionary<string, object> _data;
 
}
