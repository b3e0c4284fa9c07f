/*
 * Helpers for neighbour lookup, best-by-key selection and tree flattening. The neighbour methods
 * return the element around the first one equal to a given value. Every BestBy variant goes
 * through one shared loop that keeps a running best item and key. SelectRecursive returns a lazy
 * enumerable whose enumerator keeps a stack of child enumerators.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GuiKit
{
	public static class LinqyBits
	{
		/// <summary>
		/// Returns the element after the first one equal to from; for [a,b,c] and b that is c,
		/// while c or a missing value gives default(T).
		/// </summary>
		public static T NextOrDefault<T>(this IEnumerable<T> This, T from)
		{
			var nextAvailableObject = false;

			foreach(var obj in This)
			{
				if(nextAvailableObject)
					return obj;

				nextAvailableObject = obj.Equals(from);
			}

			return default(T); // when the object is not found, or it is the last
		}

		/// <summary>
		/// A match at the first element also gives default(T), the same as no match.
		/// </summary>
		public static T PreviousOrDefault<T>(this IEnumerable<T> This, T from)
		{
			var previousObject = default(T);

			foreach(var obj in This)
			{
				if(obj.Equals(from)) 
					return previousObject;

				previousObject = obj;
			}

			return default(T); // when the object is not found
		}

		/// <summary>
		/// Throws when from is missing or is the last element.
		/// </summary>
		public static T Next<T>(this IEnumerable<T> This, T from)
		{
			var nextAvailableObject = false;

			foreach(var obj in This)
			{
				if(nextAvailableObject)
					return obj;

				nextAvailableObject = obj.Equals(from);
			}

			throw new InvalidOperationException("No element was found");
		}

		/// <summary>
		/// Throws only when from is missing; a match at the first element still returns default(T).
		/// </summary>
		public static T Previous<T>(this IEnumerable<T> This, T from)
		{
			var previousObject = default(T);

			foreach(var obj in This)
			{
				if(obj.Equals(from))
					return previousObject;

				previousObject = obj;
			}
			throw new InvalidOperationException("No element was found");
		}

		public static void ForEach<T>(this IEnumerable<T> coll, Action<T> callback)
		{
			foreach (var item in coll)
				callback(item);
		}

		/// <summary>
		/// The first item seeds the result, and a later item replaces it only when isBetter returns
		/// true, so ties keep the earliest; MinBy over keys [3,1,1] returns the first key-1 item.
		/// </summary>
		static T BestByImpl<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector, Func<TKey, TKey, bool> isBetter, bool orDefault)
		{
			bool isEmpty;
			TKey key;
			T result;
			result = default(T);
			TKey resultKey;
			resultKey = default(TKey);
			isEmpty = true;
			foreach (T item in source)
			{
				key = selector(item);
				if (isEmpty)
				{
					result = item;
					resultKey = key;
					isEmpty = false;
				}
				else if (isBetter(key, resultKey))
				{
					result = item;
					resultKey = key;
				}
			}
			// An empty source gives default(T) in the OrDefault forms and throws otherwise.
			if (isEmpty)
			{
				if (orDefault)
				{
					return default(T);
				}
				throw new InvalidOperationException("Sequence was empty");
			}
			return result;
		}

		public static T BestBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector, Func<TKey, TKey, bool> isBetter)
		{
			return BestByImpl(source, selector, isBetter, false);
		}

		public static T BestOrDefaultBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector, Func<TKey, TKey, bool> isBetter)
		{
			return BestByImpl(source, selector, isBetter, true);
		}

		public static T MinBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector)
		{
			// A strictly smaller key, by Comparer<TKey>.Default, counts as better.
			return BestBy(source, selector, (TKey a, TKey b) => Comparer<TKey>.Default.Compare(a, b) < 0);
		}

		public static T MinOrDefaultBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector)
		{
			return BestOrDefaultBy(source, selector, (TKey a, TKey b) => Comparer<TKey>.Default.Compare(a, b) < 0);
		}

		public static T MaxBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector)
		{
			return BestBy(source, selector, (TKey a, TKey b) => Comparer<TKey>.Default.Compare(a, b) > 0);
		}

		public static T MaxOrDefaultBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector)
		{
			return BestOrDefaultBy(source, selector, (TKey a, TKey b) => Comparer<TKey>.Default.Compare(a, b) > 0);
		}

		public static IEnumerable<T> SelectRecursive<T>(this IEnumerable<T> rootItems, Func<T, IEnumerable<T>> selector)
		{
			return new RecursiveEnumerable<T>(rootItems, selector, false);
		}
		public static IEnumerable<T> SelectRecursiveReverse<T>(this IEnumerable<T> rootItems, Func<T, IEnumerable<T>> selector)
		{
			return new RecursiveEnumerable<T>(rootItems, selector, true);
		}
		/// <summary>
		/// Each GetEnumerator call starts a fresh walk, and nothing is read until MoveNext.
		/// </summary>
		class RecursiveEnumerable<T> : IEnumerable<T>
		{
			private IEnumerable<T> items;
			private Func<T, IEnumerable<T>> selector;
			private bool reverse;
			public RecursiveEnumerable(IEnumerable<T> items, Func<T, IEnumerable<T>> selector, bool reverse)
			{
				this.items = items;
				this.selector = selector;
				this.reverse = reverse;
			}
			public IEnumerator<T> GetEnumerator()
			{
				return new RecursiveEnumerator(this);
			}
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			internal class RecursiveEnumerator : IEnumerator<T>
			{
				/// <summary>
				/// Holds one enumerator per open tree level; it is null until the first MoveNext
				/// after construction or Reset.
				/// </summary>
				private Stack<IEnumerator<T>> stack;
				private T current;
				private RecursiveEnumerable<T> parent;
				public RecursiveEnumerator(RecursiveEnumerable<T> parent)
				{
					this.parent = parent;
					Reset();
				}
				public T Current
				{
					get
					{
						if (this.stack == null || (this.stack.Count == 0))
							throw new InvalidOperationException();
						return this.current;
					}
				}
				public void Dispose()
				{
					this.current = default(T);
					if (this.stack != null)
					{
						while (this.stack.Count > 0)
						{
							this.stack.Pop().Dispose();
						}
						this.stack = null;
					}
				}
				object System.Collections.IEnumerator.Current
				{
					get { return this.Current; }
				}
				public bool MoveNext()
				{
					return parent.reverse ? MoveNextReverse() : MoveNextForward();
				}
				/// <summary>
				/// Gives pre-order: an item is yielded before its children are pushed, so roots
				/// [A,B] where only A has child A1 give A, A1, B. A null from the selector marks a
				/// leaf.
				/// </summary>
				public bool MoveNextForward()
				{
					if (this.stack == null)
					{
						this.stack = new Stack<IEnumerator<T>>();
						this.stack.Push(parent.items.GetEnumerator());
					}
					while (this.stack.Count > 0)
					{
						var en = this.stack.Peek();
						if (en.MoveNext())
						{
							this.current = en.Current;
							var children = parent.selector(this.current);
							if (children != null)
							{
								this.stack.Push(children.GetEnumerator());
							}
							return true;
						}
						else
						{
							en.Dispose();
							this.stack.Pop();
						}
					}
					// The stack is left empty but not null, so later calls keep returning false
					// until Reset.
					return false;
				}
				/// <summary>
				/// Roots and children are walked in reversed order, and an item with children is
				/// yielded only after them; roots [A,B] where only A has child A1 give B, A1, A.
				/// </summary>
				public bool MoveNextReverse()
				{
					if (this.stack == null)
					{
						this.stack = new Stack<IEnumerator<T>>();
						this.stack.Push(parent.items.Reverse().GetEnumerator());
					}
					while (this.stack.Count > 0)
					{
						var en = this.stack.Peek();
						if (en.MoveNext())
						{
							var children = parent.selector(en.Current);
							if (children != null)
							{
								this.stack.Push(children.Reverse().GetEnumerator());
							}
							else
							{
								this.current = en.Current;
								return true;
							}
						}
						else
						{
							en.Dispose();
							this.stack.Pop();
							// The enumerator now on top still sits on the parent whose children
							// just ran out, so that parent is yielded here; an empty non-null
							// child list therefore yields the parent at once.
							if (this.stack.Count > 0)
							{
								this.current = this.stack.Peek().Current;
								return true;
							}
						}
					}
					return false;
				}
				public void Reset()
				{
					// The next MoveNext then rebuilds the stack from items.
					this.Dispose();
				}
			}
		}
	}
}
