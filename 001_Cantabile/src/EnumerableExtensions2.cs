/*
 * Extension methods for finding elements by equality or position, picking a minimum or maximum
 * element by key, flattening trees lazily and listing a dynamic object's member names. All min and
 * max helpers share one private scan that takes a comparison predicate and an empty-sequence
 * policy. The tree walk keeps one enumerator per open level on a stack and descends only as items
 * are pulled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;

static class EnumerableExtensions2
{
	/// <summary>
	/// Compares with Equals and returns the zero-based position of the first match, or -1 when
	/// nothing matches.
	/// </summary>
	public static int IndexOf<T>(this IEnumerable<T> source, T item)
	{
		int i = 0;
		foreach (var x in source)
		{
			if (x.Equals(item))
				return i;
			i++;
		}

		return -1;
	}

	/// <summary>
	/// Each step records whether the current element matched, so the element right after the first
	/// match is returned. For [a, b, c] and b this gives c; for c or an absent item it gives
	/// default(T).
	/// </summary>
	public static T ElementAfter<T>(this IEnumerable<T> source, T item)
	{
		bool bFound = false;
		foreach (var x in source)
		{
			if (bFound)
				return x;
			bFound = x.Equals(item);
		}

		return default(T);
	}

	/// <summary>
	/// Returns the element just before the first match, or default(T) when the match is first or
	/// nothing matches.
	/// </summary>
	public static T ElementBefore<T>(this IEnumerable<T> source, T item)
	{
		T previous = default(T);
		foreach (var x in source)
		{
			if (x.Equals(item))
				return previous;
			previous = x;
		}

		return default(T);
	}

	/// <summary>
	/// Like ElementAfter, but throws instead of returning default(T) when the match is last or
	/// absent.
	/// </summary>
	public static T ElementAfterRequired<T>(this IEnumerable<T> source, T item)
	{
		bool bFound = false;
		foreach (var x in source)
		{
			if (bFound)
				return x;
			bFound = x.Equals(item);
		}

		throw new InvalidOperationException("Next item not found");
	}

	public static T ElementBeforeRequired<T>(this IEnumerable<T> source, T item)
	{
		T previous = default(T);
		foreach (var x in source)
		{
			if (x.Equals(item))
				return previous;
			previous = x;
		}

		throw new InvalidOperationException("Previous item not found");
	}

	public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
	{
		foreach (var i in source)
		{
			action(i);
		}
	}

	/// <summary>
	/// Counts index down once per element. For index 2 of [a, b, c] it returns c; a negative or too
	/// large index yields default(T).
	/// </summary>
	public static T ElementAt<T>(this IEnumerable<T> source, int index)
	{
		foreach(var i in source)
		{
			if (index == 0)
				return i;
			index--;
		}
		return default(T);
	}

	/// <summary>
	/// The first element seeds the best, and later ones replace it only when predicate(key,
	/// bestKey) holds. With the strict comparisons used by MinBy, ties keep the earliest: keys [3,
	/// 1, 1] give the second element. bFirst still true after the loop marks an empty source.
	/// </summary>
	private static T ExtremeBy<T, TKey>(this IEnumerable<T> source, Func<TKey, TKey, bool> predicate, Func<T, TKey> keyselector, bool bReturnDefaultIfEmpty)
	{
		bool bFirst = true;
		var best = default(T);
		var bestKey = default(TKey);
		foreach (var i in source)
		{
			TKey key = keyselector(i);
			if (bFirst)
			{
				best = i;
				bestKey = key;
				bFirst = false;
			}
			else if (predicate(key, bestKey))
			{
				best = i;
				bestKey = key;
			}
		}

		if (bFirst)
		{
			// Empty
			if (bReturnDefaultIfEmpty)
				return default(T);
			else
				throw new InvalidOperationException("Sequence contains no elements");
		}
		return best;
	}

	public static T ExtremeBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keyselector, Func<TKey, TKey, bool> predicate)
	{
		return ExtremeBy(source, predicate, keyselector, false);
	}

	public static T ExtremeByOrDefault<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keyselector, Func<TKey, TKey, bool> predicate)
	{
		return ExtremeBy(source, predicate, keyselector, true);
	}

	public static T MinBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keyselector)
	{
		return ExtremeBy(source, keyselector, (x, y) => Comparer<TKey>.Default.Compare(x, y) < 0);
	}

	public static T MinByOrDefault<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keyselector)
	{
		return ExtremeByOrDefault(source, keyselector, (x, y) => Comparer<TKey>.Default.Compare(x, y) < 0);
	}

	public static T MaxBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keyselector)
	{
		return ExtremeBy(source, keyselector, (x, y) => Comparer<TKey>.Default.Compare(x, y) > 0);
	}

	public static T MaxByOrDefault<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keyselector)
	{
		return ExtremeByOrDefault(source, keyselector, (x, y) => Comparer<TKey>.Default.Compare(x, y) > 0);
	}

	public static IEnumerable<T> DescendRecursive<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> selector)
	{
		return new RecursiveEnumerable<T>(source, selector, false);
	}

	public static IEnumerable<T> DescendRecursiveReversed<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> selector)
	{
		return new RecursiveEnumerable<T>(source, selector, true);
	}

	sealed class RecursiveEnumerable<T> : IEnumerable<T>
	{
		IEnumerable<T> _items;
		Func<T, IEnumerable<T>> _selector;
		bool _reverse;

		public RecursiveEnumerable(IEnumerable<T> items, Func<T, IEnumerable<T>> selector, bool reverse)
		{
			_items = items;
			_selector = selector;
			_reverse = reverse;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return new RecursiveEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		internal sealed class RecursiveEnumerator : IEnumerator<T>
		{
			RecursiveEnumerable<T> _enum;
			T _current;
			/// <summary>
			/// One enumerator per open tree level, with the deepest on top. Null means not started,
			/// so the next MoveNext rebuilds it from the source.
			/// </summary>
			Stack<IEnumerator<T>> _stack = new Stack<IEnumerator<T>>();

			public RecursiveEnumerator(RecursiveEnumerable<T> e)
			{
				_enum = e;
				Reset();
			}


			public T Current
			{
				get 
				{ 
					// Throws before the first MoveNext and after the walk ends, when no level is
					// open.
					if (_stack == null || _stack.Count == 0)
						throw new InvalidOperationException();
					return _current; 
				}
			}

			public void Dispose()
			{
				_current = default(T);
				if (_stack != null)
				{
					while (_stack.Count > 0)
					{
						_stack.Pop().Dispose();
					}

					_stack = null;
				}
			}

			object IEnumerator.Current
			{
				get { return Current; }
			}

			public bool MoveNext()
			{
				if (_enum._reverse)
					return MoveNextReversed();
				else
					return MoveNextForward();
			}


			/// <summary>
			/// Pre-order: each item is yielded before its children, whose enumerator is pushed so
			/// the next call descends into them. Items [A, B], where A has child a1, give A, a1, B.
			/// </summary>
			public bool MoveNextForward()
			{
				if (_stack == null)
				{
					_stack = new Stack<IEnumerator<T>>();
					_stack.Push(_enum._items.GetEnumerator());
				}

				while (_stack.Count > 0)
				{
					var e = _stack.Peek();
					if (e.MoveNext())
					{
						_current = e.Current;
						var children = _enum._selector(_current);
						if (children != null)
							_stack.Push(children.GetEnumerator());
						return true;
					}
					else
					{
						e.Dispose();
						_stack.Pop();
					}
				}

				return false;
			}

			/// <summary>
			/// Post-order over reversed lists: an item with a null child list is yielded at once.
			/// Otherwise its reversed children are pushed, and the item is yielded from its own
			/// enumerator's Current once they run out. Items [A, B], where A has child a1, give B,
			/// a1, A.
			/// </summary>
			public bool MoveNextReversed()
			{
				if (_stack == null)
				{
					_stack = new Stack<IEnumerator<T>>();
					_stack.Push(_enum._items.Reverse().GetEnumerator());
				}

				while (_stack.Count > 0)
				{
					var e = _stack.Peek();
					if (e.MoveNext())
					{
						var children = _enum._selector(e.Current);
						if (children != null)
							_stack.Push(children.Reverse().GetEnumerator());
						else
						{
							_current = e.Current;
							return true;
						}
							
					}
					else
					{
						
						e.Dispose();
						_stack.Pop();
						if (_stack.Count > 0)
						{
							_current = _stack.Peek().Current;
							return true;
						}
					}
				}

				return false;
			}

			public void Reset()
			{
				Dispose();
			}
		}
	}

	public static bool HasDynamicMember(object obj, string Name)
	{
		return GetDynamicMemberNames(obj).Contains(Name);
	}

	/// <summary>
	/// Reads the member names from the object's meta object, and throws when the object is not an
	/// IDynamicMetaObjectProvider.
	/// </summary>
	public static IEnumerable<string> GetDynamicMemberNames(object obj)
	{
		var dyn = obj as IDynamicMetaObjectProvider;
		if (dyn == null)
			throw new InvalidOperationException("Objects is neither ExpandoObject nor IDynamicMetaObjectProvider");
		var p = dyn.GetMetaObject(Expression.Constant(dyn));
		return p.GetDynamicMemberNames();
	}


}
