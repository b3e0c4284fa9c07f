/*
 * Wraps a List<T> and sends single-item changes through Insert and RemoveAt, so optional
 * before/after delegates see each change with its index and item. Clear, RemoveAll, Replace,
 * AddRange, Add and the indexer setter are built on those two calls, so clients get one
 * notification pair per element. Move reports through Moved. When there is no Moved handler but
 * any remove handler or AfterInsert is set, Move throws after the item has already moved.
 * SortItems and ReplaceAll skip per-item events and require Refreshed. The non-generic IList
 * members cast to T and forward to the generic ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A collection that provides additional notifications to its clients.
/// </summary>
public class ObservableList2<T> : IList, ICollection, IEnumerable, IList<T>, ICollection<T>, IEnumerable<T>
{
    // Events
    public Action<int, T> BeforeInsert;
    public Action<int, T> AfterInsert;
    public Action<int, T> BeforeRemove;
    public Action<int, T> AfterRemove;
    public Action<int, int> Moved;
    public Action Refreshed;

    // Data
    List<T> _l = new List<T>();

    public ObservableList2()
    {
    }

    /// <summary>
    /// Appends by inserting at Count, so the insert handlers fire. The returned index is the new
    /// last position, e.g. 3 when the list held 3 items.
    /// </summary>
    public int AddItem(T item)
    {
        Insert(Count, item);
        return Count - 1;
    }

    public void AddRange(IEnumerable<T> items)
    {
        foreach (var t in items)
            AddItem(t);
    }

    public void Insert(int index, T item)
    {
        if (BeforeInsert != null)
            BeforeInsert(index, item);

        _l.Insert(index, item);

        if (AfterInsert != null)
            AfterInsert(index, item);
    }

    // This does a RemoveAt for each item individually, so 
    // obeys any custom code in RemoveAt
    public void Clear()
    {
        // Walks backwards so each remaining index stays valid, and handlers see items removed from
        // last to first.
        for (int i = Count - 1; i >= 0; i--)
        {
            RemoveAt(i);
        }
    }

    // This does a RemoveAt for each item individually, so 
    // obeys any custom code in RemoveAt
    public void RemoveAll(Func<T, bool> fn)
    {
        for (int i = 0; i < _l.Count; i++)
        {
            if (fn(_l[i]))
            {
                RemoveAt(i);
                // Following items shift down after a removal, so the same index is checked again.
                // E.g. removing index 2 moves the old index 3 to 2.
                i--;
            }
        }
    }

    public void RemoveAt(int index)
    {
        var value = _l[index];

        if (BeforeRemove != null)
            BeforeRemove(index, value);

        _l.RemoveAt(index);

        if (AfterRemove != null)
            AfterRemove(index, value);
    }

    /// <summary>
    /// Handlers see a remove pair followed by an insert pair at the same index, not a single
    /// replace event.
    /// </summary>
    public void Replace(int index, T item)
    {
        RemoveAt(index);
        Insert(index, item);
    }

    public void Move(int from, int to)
    {
        // Don't do any work if from and to are the same
        if (from == to)
            return;

        // The target index applies to the list after the item has been taken out. Handlers are
        // told only after the move is done.
        var v = _l[from];
        _l.RemoveAt(from);
        _l.Insert(to, v);

        if (Moved != null)
        {
            Moved(from, to);
        }
        else
        {
            if (AfterRemove != null || BeforeRemove != null || AfterInsert != null)
                throw new InvalidOperationException("Must implemented WillMove and DidMove to support reordering");
        }
    }

    // This *always* moves items individually
    public void MoveItems(int[] indicies, int direction)
    {
        // Any direction other than -1 or 1 throws before anything moves.
        if (direction != -1 && direction != 1)
            throw new InvalidOperationException();

        if (indicies.Length == 0)
            return;

        if (direction == -1)
        {
            // Relies on the indices being ascending. Example: {2,3} moving up gives to=1, then
            // Move(2,1) and Move(3,2), shifting the block up by one. When the first index is 0 the
            // target clamps to 0, so the block stays put.
            int to = indicies[0] - 1;
            if (to < 0)
                to = 0;
            for (int i = 0; i < indicies.Length; i++)
            {
                Move(indicies[i], to + i);
            }
        }
        else
        {
            // Example: {2,3} moving down in a 6-item list gives to=4, then Move(3,4) and
            // Move(2,3). The last index is handled first so earlier indices are not disturbed. The
            // target clamps at Count-1.
            int to = indicies[indicies.Length - 1] + 1;
            if (to > Count - 1)
                to = Count - 1;
            for (int i = indicies.Length - 1; i >= 0; i--)
            {
                Move(indicies[i], to);
                to--;
            }
        }
    }

    public void SortItems(IComparer<T> v)
    {
        // Throws before sorting when nobody listens for Refreshed.
        if (Refreshed == null)
            throw new InvalidOperationException("Must implement DidSort to support sorting");

        _l.Sort(v);
        Refreshed();
    }

    // Performs a bulk replacement of the contents, does not use Move(), Remove() or Insert(), simply
    // replaces the contents of the list and fires the Refreshed event
    public void ReplaceAll(List<T> v)
    {
        if (Refreshed == null)
            throw new InvalidOperationException("Must implement DidSort to support bulk replacement");

        // The contents are swapped wholesale, so no remove or insert handler fires.
        _l.Clear();
        _l.AddRange(v);
        Refreshed();
    }

    #region IList<T> Members

    public T this[int index] 
    {
        get
        {
            return _l[index];
        }
        set
        {
            // Assigning through the indexer fires the remove and insert handlers via Replace.
            Replace(index, value);
        }
    }

    public int IndexOf(T item)
    {
        return _l.IndexOf(item);
    }

    #endregion

    #region ICollection<T> Members

    public int Count
    {
        get { return _l.Count; }
    }

    #endregion

    #region IEnumerable<T> Members

    public IEnumerator<T> GetEnumerator()
    {
        return _l.GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
        return _l.GetEnumerator();
    }

    #endregion

    #region ICollection<T> Members

    public void Add(T item)
    {
        AddItem(item);
    }

    // Adds the item only when the list does not hold it yet.
    public void AddUnique(T item)
    {
        if (!Contains(item))
            AddItem(item);
    }

    public bool Contains(T item)
    {
        return _l.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
        _l.CopyTo(array, arrayIndex);
    }

    public bool IsReadOnly
    {
        get { return false; }
    }

    /// <summary>
    /// Only the first match found by IndexOf is removed. An absent item returns false without
    /// firing any handler.
    /// </summary>
    public bool Remove(T item)
    {
        int i = IndexOf(item);
        if (i >= 0)
        {
            RemoveAt(i);
            return true;
        }

        return false;
    }

    #endregion

    #region IList Members

    int IList.Add(object value)
    {
        // The object is cast to T, so a value of another type makes the cast fail.
        return AddItem((T)value);
    }

    bool IList.Contains(object value)
    {
        // Goes straight to the inner list's non-generic Contains without casting.
        return ((IList)_l).Contains(value);
    }

    int IList.IndexOf(object value)
    {
        return IndexOf((T)value);
    }

    void IList.Insert(int index, object value)
    {
        Insert(index, (T)value);
    }

    bool IList.IsFixedSize
    {
        get { return false; }
    }

    void IList.Remove(object value)
    {
        Remove((T)value);
    }

    object IList.this[int index]
    {
        get
        {
            return this[index];
        }
        set
        {
            this[index] = (T)value;
        }
    }

    #endregion

    #region ICollection Members

    public void CopyTo(Array array, int index)
    {
        ((ICollection)_l).CopyTo(array, index);
    }

    public bool IsSynchronized
    {
        get { return false; }
    }

    public object SyncRoot
    {
        get { return null; }
    }

    #endregion
}
