/*
 * List extensions: one moves an element to a new index, the other inserts a sequence at a
 * position, keeping its order.
 */
using System.Collections;
using System.Collections.Generic;

static class ListHelper
{
	public static void Move<T>(this List<T> list, int from, int to)
	{
		if (from == to)
			return;
		var item = list[from];
		list.RemoveAt(from);
		// to is an index after the removal, for example Move(0, 2) on [a,b,c] gives [b,c,a].
		list.Insert(to, item);
	}

	public static void InsertRange<T>(this IList<T> list, int index, IEnumerable<T> items)
	{
		foreach (var i in items)
		{
			list.Insert(index++, i);
		}
	}
}
