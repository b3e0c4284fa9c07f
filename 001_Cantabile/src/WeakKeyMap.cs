using System;
using System.Collections.Generic;

/// <summary>
/// Map whose keys are held by weak references and matched by reference identity, stored as a list
/// scanned linearly.
/// </summary>
internal sealed class WeakKeyMap<TKey, TValue> {
	private sealed class Entry {
		public WeakReference keyReference;

		public TValue Value;
	}

	private List<Entry> entries = new List<Entry>();

	public void Add(TKey key, TValue value) {
		// Removing first keeps at most one entry per key.
		RemoveKey(key);
		List<Entry> list = entries;
		Entry entry = new Entry();
		entry.keyReference = new WeakReference(key);
		entry.Value = value;
		list.Add(entry);
	}

	public void RemoveKey(TKey key) {
		for (int i = 0; i < entries.Count; i++) {
			object target = entries[i].keyReference.Target;
			// Entries whose key has been collected are pruned in the same pass. The i-- makes the
			// loop recheck the entry that shifted into slot i.
			if (target == null || target == (object)key) {
				entries.RemoveAt(i);
				i--;
			}
		}
	}

	public bool TryGetValue(TKey key, out TValue value) {
		for (int i = 0; i < entries.Count; i++) {
			object target = entries[i].keyReference.Target;
			// Lookup does not prune collected entries; they stay until RemoveKey or Add runs.
			if (target == (object)key) {
				value = entries[i].Value;
				return true;
			}
		}
		value = default(TValue);
		return false;
	}
}
