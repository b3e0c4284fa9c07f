using System;
using System.Linq;

namespace GuiKit
{
	public static class ObservableListExtensions
	{
		/// <summary>
		/// Removes every item that matches, each removal reported; returns how many went.
		/// </summary>
		public static int RemoveAll<T>(this ObservableList<T> list, Predicate<T> match)
		{
			int removed = 0;
			for (int i = list.Count - 1; i >= 0; i--)
			{
				if (match(list[i]))
				{
					list.RemoveAt(i);
					removed++;
				}
			}
			return removed;
		}

		/// <summary>
		/// Moves the items at the given indices delta places up (negative) or down as one block,
		/// stopping at either end of the list.
		/// </summary>
		public static void MoveBy<T>(this ObservableList<T> list, int[] indices, int delta)
		{
			if (indices == null || indices.Length == 0)
				return;
			var sorted = indices.Distinct().OrderBy(i => i).ToArray();
			if (delta < 0)
				delta = Math.Max(delta, -sorted[0]);
			else
				delta = Math.Min(delta, list.Count - 1 - sorted[sorted.Length - 1]);
			if (delta == 0)
				return;
			// Moving toward an end, the item nearest that end goes first so none overtakes another.
			foreach (var i in delta < 0 ? sorted : sorted.Reverse())
				list.Move(i, i + delta);
		}
	}
}
