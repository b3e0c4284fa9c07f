/*
 * Records each item with its index in the document's object list. When flag is set, it also stores
 * the items' source routes, leaving out self-routed panels.
 */
using System.Collections.Generic;
using System.Linq;

internal sealed class RouteCollection : ChannelRouteAction
{
	public RouteCollection(RackDocument document, IEnumerable<RoutableObject> items, bool flag)
	   : base(false)
	{
		if (items != null)
		{
			entries = items.Select(x => new KeyValuePair<int, RoutableObject>(document.GetObjects().IndexOf(x), x)).ToList();
		}

		if (flag)
		{
			routes = document.CreateSourceRoutes(items).Where(x => !x.Route.IsSelfRoutedPanel()).ToList();
		}
	}
}
