using System;
using System.Collections;
using System.Collections.Generic;

namespace GuiKit
{
	/// <summary>
	/// A list that reports every change through its callback fields. Callbacks run after the list
	/// has changed, so a handler sees the new contents.
	/// </summary>
	public class ObservableList<T> : IList<T>, IReadOnlyList<T>
	{
		List<T> _list = new List<T>();

		public Action<int, T> onItemAdded;
		public Action<int, T> onItemRemoved;
		public Action<int, int> onItemMoved;

		public int Count => _list.Count;

		bool ICollection<T>.IsReadOnly => false;

		/// <summary>
		/// Replacing an item reports a removal followed by an addition at the same index.
		/// </summary>
		public T this[int index]
		{
			get { return _list[index]; }
			set
			{
				RemoveAt(index);
				Insert(index, value);
			}
		}

		public void Add(T item)
		{
			Insert(_list.Count, item);
		}

		public void AddRange(IEnumerable<T> items)
		{
			if (items == null)
				return;
			foreach (var item in items)
				Add(item);
		}

		public void Insert(int index, T item)
		{
			_list.Insert(index, item);
			onItemAdded?.Invoke(index, item);
		}

		public bool Remove(T item)
		{
			int index = _list.IndexOf(item);
			if (index < 0)
				return false;
			RemoveAt(index);
			return true;
		}

		public void RemoveAt(int index)
		{
			var item = _list[index];
			_list.RemoveAt(index);
			onItemRemoved?.Invoke(index, item);
		}

		/// <summary>
		/// Removes every item that matches, from the end, reporting each removal; returns how many.
		/// </summary>
		public int RemoveAll(Predicate<T> match)
		{
			int removed = 0;
			for (int i = _list.Count - 1; i >= 0; i--)
			{
				if (match(_list[i]))
				{
					RemoveAt(i);
					removed++;
				}
			}
			return removed;
		}

		/// <summary>
		/// Removes from the end, one item at a time, so each removal is reported.
		/// </summary>
		public void Clear()
		{
			for (int i = _list.Count - 1; i >= 0; i--)
				RemoveAt(i);
		}

		/// <summary>
		/// Moves an item so that it ends up at index to. Without an onItemMoved handler the move is
		/// reported as a removal and an addition.
		/// </summary>
		public void Move(int from, int to)
		{
			if (from == to)
				return;
			if (onItemMoved == null)
			{
				var moved = _list[from];
				RemoveAt(from);
				Insert(to, moved);
				return;
			}
			var item = _list[from];
			_list.RemoveAt(from);
			_list.Insert(to, item);
			onItemMoved(from, to);
		}

		public int IndexOf(T item) => _list.IndexOf(item);

		public bool Contains(T item) => _list.Contains(item);

		public void CopyTo(T[] array, int arrayIndex) => _list.CopyTo(array, arrayIndex);

		public List<T>.Enumerator GetEnumerator() => _list.GetEnumerator();

		IEnumerator<T> IEnumerable<T>.GetEnumerator() => _list.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
	}
}
