/*
 * Records a connection's source for configuration storage: its name and kind, the route itself,
 * and the route's position in its source's route list.
 */
using Cantabile.Racks;
using System;

public sealed class RoutingSourceInfo
{
	public RoutingSourceInfo(Connection route)
	{
		// A route with no source keeps a null name and the None kind.
		SourceName = route.GetSource()?.ReadName();
		SourceKind = route.GetSourceKind();
		Route = route;

		if (route.GetSource() != null)
		{
			// IndexOf gives -1 if the route is absent from the list, the same value as the
			// no-source case.
			SetSourceIndex(route.GetSource().GetRoutes().IndexOf(route));
		}
		else
		{
			SetSourceIndex(-1);
		}
	}

	public RoutingSourceInfo()
		: base()
	{
		SetSourceIndex(-1);
	}

	[Configurable("sourceName")]
	public String SourceName { get; set; }

	[Configurable("sourceKind")]
	public RoutableObjectKind SourceKind { get; set; }

	[Configurable("route")]
	public Connection Route { get; set; }

	int _sourceIndex;

	internal int GetSourceIndex()
	{
		return _sourceIndex;
	}

	internal void SetSourceIndex(int index)
	{
		_sourceIndex = index;
	}
}
