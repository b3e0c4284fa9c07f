using System.Collections.Generic;
using System.Linq;

namespace GuiKit
{
	/// <summary>
	/// A multi-map: each key holds the values added under it, in insertion order.
	/// </summary>
	public class Bucket<K, V>
	{
		Dictionary<K, List<V>> _buckets = new Dictionary<K, List<V>>();

		public void Add(K key, V value)
		{
			List<V> list;
			if (!_buckets.TryGetValue(key, out list))
			{
				list = new List<V>();
				_buckets.Add(key, list);
			}
			list.Add(value);
		}

		/// <summary>
		/// Removes one occurrence of value under key; the key goes once its list is empty.
		/// </summary>
		public bool Remove(K key, V value)
		{
			List<V> list;
			if (!_buckets.TryGetValue(key, out list))
				return false;
			var removed = list.Remove(value);
			if (list.Count == 0)
				_buckets.Remove(key);
			return removed;
		}

		public void Clear()
		{
			_buckets.Clear();
		}

		public IEnumerable<V> ItemsForKey(K key)
		{
			List<V> list;
			if (_buckets.TryGetValue(key, out list))
				return list;
			return Enumerable.Empty<V>();
		}

		public V FirstOrDefault(K key)
		{
			List<V> list;
			if (_buckets.TryGetValue(key, out list) && list.Count > 0)
				return list[0];
			return default(V);
		}
	}
}
