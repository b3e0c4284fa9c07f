/*
 * Enumerates live targets, pruning dead weak references.
 */
namespace GuiKit
{
	using System.Collections;
	using System.Collections.Generic;

	public partial class WeakList<T> where T : class
	{
		IEnumerable<T> EnumerateObjects()
		{
			for (int i = 0; i < _objects.Count; ++i)
			{
				var obj = _objects[i].Target;
				if (obj == null)
				{
					// Removing a dead entry shifts the rest down, so i-- makes the next entry land
					// on the same index.
					_objects.RemoveAt(i--);
					continue;
				}

				yield return obj;
			}
		}
	}
}
