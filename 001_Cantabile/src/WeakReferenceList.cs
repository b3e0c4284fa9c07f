/*
 * Holds weak references to objects, so keeping them in the list does not keep them alive. Entries
 * whose targets have been collected are removed lazily, while GetItems enumerates and during
 * RemoveMatching.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class WeakReferenceList<T> where T : class
{
    readonly List<WeakReference> _list = new List<WeakReference>();

    public IEnumerable<T> GetItems()
    {
        // Pruning happens only as far as the caller enumerates. After RemoveAt shifts the next
        // entry down, i-- makes the same index be checked again.
        for (int i = 0; i < _list.Count; i++)
        {
            var val = (T)_list[i].Target;
            if (val == null)
            {
                _list.RemoveAt(i);
                i--;
                continue;
            }

            yield return val;
        }
    }

    public void Add(T item)
    {
        _list.Add(new WeakReference(item));
    }

    public bool Contains(T item)
    {
        // Compares by reference, not with Equals, and does not prune dead entries.
        return _list.Any(x => (object)(T)x.Target == (object)item);
    }

    public void RemoveMatching(T value)
    {
        // Walks backwards so that RemoveAt never shifts an entry that has not been checked yet. It
        // removes every copy of value as well as any collected entries.
        for (int i = _list.Count - 1; i >= 0; i--)
        {
            var target = (T)_list[i].Target;
            if (target == null || target == value)
            {
                _list.RemoveAt(i);
            }
        }
    }
}
