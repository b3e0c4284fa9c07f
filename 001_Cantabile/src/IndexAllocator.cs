/*
 * Keeps a nonzero, unused index; otherwise advances next to the first unused value and assigns it.
 * For example, used {1,2} with next 1 gives index 3.
 */
using System.Collections.Generic;
using System.Linq;

internal sealed class IndexAllocator
{
	public static void FindFreeIndex(ref int index, ref int next, IEnumerable<int> used)
	{
		HashSet<int> usedSet = new HashSet<int>();
		foreach (int item in used)
		{
			usedSet.Add(item);
		}
		if (index != 0 && !usedSet.Contains(index))
		{
			return;
		}
		while (usedSet.Contains(next))
		{
			next++;
		}
		index = next;
	}
}
