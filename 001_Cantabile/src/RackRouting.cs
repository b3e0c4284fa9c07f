using Cantabile.Racks;
using PetaJson;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A *.objects file that holds serialized rack objects and the source routes that feed them.
/// </summary>
public sealed class RackRouting : IJsonLoaded
{
    [Configurable("objects", IsRequired = true)]
    public List<RoutableObject> Objects = new List<RoutableObject>();

    [Configurable("sourceRoutes", IsRequired = true)]
    public List<RoutingSourceInfo> SourceRoutes = new List<RoutingSourceInfo>();

    string _OriginalInstanceID;
    [Configurable("originalInstanceID")]
    public string OriginalInstanceID
    {
        get { return _OriginalInstanceID; }
        set { _OriginalInstanceID = value; }
    }

    /// <summary>
    /// Find an object in the rack object file with a given kind and ID
    /// </summary>
    /// <param name="kind">Kind of the item to retrieve</param>
    /// <param name="id">ID of the item to retrieve</param>
    public RoutableObject FindObject(RoutableObjectKind kind, string id)
    {
        // Matches on both kind and name, so objects of different kinds may share an ID; returns
        // null when none match, and the first match when names repeat.
        return Objects.FirstOrDefault(x => x.GetKind() == kind && x.ReadName() == id);
    }

    /// <summary>
    /// Rename a rack object in the file and update the routes that target it
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="newId"></param>
    public void RouteToMatching(RoutableObject obj, string newId)
    {
        // Get old
        var kind = obj.GetKind();
        // The old name must be read before SetName below, because the route filters compare
        // against it.
        var oldId = obj.ReadName();

        // Update routes
        foreach (var item in Objects.SelectMany(x => x.GetRoutes()).Where(x => x.GetTargetKind() == kind && x.GetTargetName() == oldId))
        {
            // Covers routes owned by every object in the file, including obj itself, so
            // self-targeting routes are renamed too.
            item.RenameTarget(kind, oldId, newId);
        }
        // Source routes live outside the objects and target them from elsewhere, so they are
        // scanned separately with the same kind and name test.
        foreach (var item in SourceRoutes.Where(x => x.Route.GetTargetKind() == kind && x.Route.GetTargetName() == oldId))
        {
            item.Route.RenameTarget(kind, oldId, newId);
        }

        // Update object's internal automation routes
        foreach (var item in obj.GetRoutes())
        {
            // The object's own routes name it as their source, so they follow the new ID rather
            // than the old one.
            item.RenameSource(newId);
        }

        // Update the object
        obj.SetName(newId);
    }

    /// <summary>
    /// Handle the OnJsonLoaded message
    /// </summary>
    /// <param name="reader">The source json reader</param>
    public void OnJsonLoaded(IJsonReader reader)
    {
        // Make sure that any rack objects that contain sub-racks initialize them
        foreach (var item in Objects)
        {
            // Only embedded sub-racks need their variables pulled in after load; other hosted
            // racks are left as loaded.
            var embeddedRackObj = item as RackHost2;
            if (embeddedRackObj != null && embeddedRackObj.IsEmbedded())
            {
                embeddedRackObj.EmbeddedRack.GetDocument().FetchVariablesFromExternalRack();
            }
        }
    }

    /// <summary>
    /// Pass the set of renumbered IDs to every stateful object and source route in the file
    /// </summary>
    /// <param name="renumberedThirdPartyObjects">The list of renumbered object</param>
    public void ApplyIdFilter(HashSet<long> renumberedThirdPartyObjects)
    {
        // Objects come first and source routes second, following the order of
        // EnumerateStatefulObjects.
        EnumerableExtensions2.ForEach(EnumerateStatefulObjects(), x => x.GetNative().RenumberDependentObjects(renumberedThirdPartyObjects));
    }

    /// <summary>
    /// Enumerate the stateful objects and the stateful source routes
    /// </summary>
    private IEnumerable<IStatefulObject> EnumerateStatefulObjects()
    {
        foreach (var item in Objects.OfType<IStatefulObject>())
        {
            yield return item;
        }

        // Only routes that themselves implement IStatefulObject take part; other route types are
        // skipped.
        foreach (var item in SourceRoutes.Select(x => x.Route).OfType<IStatefulObject>())
        {
            yield return item;
        }
    }
}
