/*
 * Builds a route action whose objects are numbered from offset; offset 3 gives 3, 4, 5. It also
 * copies the sources. A null input leaves its field unassigned.
 */
using System.Collections.Generic;
using System.Linq;

internal sealed class IndexedItemList : ChannelRouteAction
{
	public IndexedItemList(RackDocument document, int offset, IEnumerable<RoutableObject> objects, IEnumerable<RoutingSourceInfo> sources) : base(true)
	{
		if (objects != null)
			entries = Enumerable.Range(0, objects.Count()).Zip(objects, (index, obj) => new KeyValuePair<int, RoutableObject>(offset + index, obj)).ToList();

		if (sources != null)
			routes = sources.ToList();
	}
}
