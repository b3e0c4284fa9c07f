/*
 * Keeps weak references to items so that being listed does not keep an item alive. Entries whose
 * target has been collected are pruned lazily, during enumeration and removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class WeakList<T> where T : class
{
	public IEnumerable<T> GetLiveItems()
	{
		// Dead entries are removed as the enumeration reaches them, and i is stepped back so the
		// next entry is not skipped.
		for (int i = 0; i < ListenersWeak.Count; i++)
		{
			T item = ListenersWeak[i].Target as T;
			if (item == null)
			{
				ListenersWeak.RemoveAt(i);
				i--;
				continue;
			}

			yield return (T)item;
		}
	}

	public void Add(T l)
	{
		// No duplicate check, so one item can be added more than once.
		ListenersWeak.Add(new WeakReference(l));
	}

	public bool Contains(T l)
	{
		// Compares targets by reference.
		return ListenersWeak.Any(x => x.Target == l);
	}

	// Remove all references for the specified object
	public void Remove(T l)
	{
		// Iterates backwards so removals don't shift unvisited entries; removes every copy of l
		// and any dead entries.
		for (int i = ListenersWeak.Count - 1; i >= 0; i--)
		{
			T target = ListenersWeak[i].Target as T;
			if (target == null || target == l)
			{
				ListenersWeak.RemoveAt(i);
			}
		}
	}

	List<WeakReference> ListenersWeak = new List<WeakReference>();
}
