/*
 * Caches values without keeping them alive: each value is held through a weak reference, so the
 * garbage collector can reclaim it while its key remains. Entries whose target has been collected
 * are removed lazily, by a failed TryGetValue or by Trim, which All calls before enumerating.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GuiKit {
	public class WeakValueDictionary<TKey,TValue> where TValue : class {
		Dictionary<TKey,WeakReference<TValue>> dict = new Dictionary<TKey,WeakReference<TValue>>();
		
		public WeakValueDictionary ()	{}
		
		public void Add (TKey key, TValue value)
		{
			// Dictionary.Add throws on a duplicate key, even when the existing entry's target has
			// already been collected and no Trim has run yet.
			dict.Add (key, new WeakReference<TValue> (value));
		}
		
		public void Remove (TKey key)
		{
			dict.Remove (key);
		}
		
		public bool TryGetValue (TKey key, out TValue value)
		{
			WeakReference<TValue> weakReference;
			if (!dict.TryGetValue (key, out weakReference)) {
				value = default (TValue);
				return false;
			}
			// A key can be present while its value is gone; that dead entry is dropped here, so
			// the caller sees the same false result as for a missing key.
			if (weakReference.TryGetTarget (out value)) {
				return true;
			}
			value = default (TValue);
			dict.Remove (key);
			return false;
		}

		public IEnumerable<KeyValuePair<TKey,TValue>> All {
			get {
				Trim ();
				foreach (var kv in dict) {
					TValue value;
					// Checked again after Trim because a target can still be collected during
					// enumeration; such entries are skipped rather than yielded as null.
					if (kv.Value.TryGetTarget (out value)) {
						yield return new KeyValuePair<TKey,TValue> (kv.Key, value);
					}
				}
			}
		}

		public void Trim ()
		{
			TValue value;
			// Dead entries are copied into a list first, because removing from a Dictionary while
			// enumerating it throws.
			foreach (var kv in dict.Where (kv => !kv.Value.TryGetTarget (out value)).ToList ()) {
				dict.Remove (kv.Key);
			}
		}
	}
}
