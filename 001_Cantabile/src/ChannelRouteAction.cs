/*
 * Applies or undoes one edit that puts rack objects back at recorded indices and re-attaches their
 * incoming routes, or takes both out again. The Save flag sets the direction: when set, Apply
 * inserts and Revert removes, and when clear the roles swap. Both directions call ClearSelections
 * first, which sorts the recorded lists once, so inserts run in ascending index order and removals
 * run in descending order. Each pass records a change on the model and ends with a content-changed
 * notification in a finally block, so it is sent even if a step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Reversible action that inserts or removes rack objects together with
/// their incoming routes
/// </summary>
class ChannelRouteAction : ReversibleAction<RackDocument>
{
    bool Save;
    bool Closed;
    /// <summary>
    /// Pairs of a target index in the model's object list and the object that belongs at that
    /// index.
    /// </summary>
    protected List<KeyValuePair<int, RoutableObject>> entries;
    /// <summary>
    /// Routes to restore, each naming its source object and its index in that object's route list;
    /// an index of -1 means append at the end.
    /// </summary>
    protected List<RoutingSourceInfo> routes;

    public ChannelRouteAction(bool save)
    {
        Save = save;
        SetName(save
                ? Localizer.Localize("Save")
                : Localizer.Localize("Restore"));
    }

    public IEnumerable<RoutableObject> GetEntries()
    {
        return entries.Select(x => x.Value);
    }

    void ClearSelections()
    {
        // Closed makes the sorting happen only once, so every later Apply or Revert reuses the
        // same order.
        if (Closed)
        {
            return;
        }

        Closed = true;

        if (entries != null)
        {
            entries = entries.OrderBy(x => x.Key).ToList();
        }
        if (routes != null)
        {
            routes = routes.OrderBy(x => x.GetSourceIndex()).ToList();
        }
    }

    void LoadSelections(RackDocument model)
    {
        model.RecordChange(StringTable2.cca(-1952155294));
        try
        {
            ClearSelections();

            if (entries != null)
            {
                entries.ForEach(x =>
                {
                    // Ascending order means every lower index is already filled when an object
                    // goes in, so objects recorded at 2 and 5 both land at 2 and 5.
                    model.GetObjects().Insert(x.Key, x.Value);
                    model.RaiseActiveChanged(x.Key, true);
                });
            }

            // Put removed routes back in
            if (routes != null)
            {
                foreach (var r in routes)
                {
                    // Objects are inserted before routes so that a route whose source was just
                    // re-inserted can be found; a source that cannot be found skips that route.
                    var list = model.FindObject(r.SourceKind, r.SourceName);
                    if (list == null)
                    {
                        continue;
                    }
                    if (r.GetSourceIndex() == -1)
                    {
                        // The end index is stored back on the route, so the later removal deletes
                        // that same slot.
                        r.SetSourceIndex(list.GetRoutes().Count);
                    }
                    list.GetRoutes().Insert(r.GetSourceIndex(), r.Route);
                }
            }
        }
        finally
        {
            model.NotifyContentChanged();
        }
    }

    void SaveSelections(RackDocument model)
    {
        model.RecordChange(StringTable2.cca(-1952155378));
        try
        {
            ClearSelections();

            // Remove any added routes
            if (routes != null)
            {
                // Routes are removed before their objects, and in reverse order so that removing a
                // higher index does not shift a lower one still waiting to be removed.
                foreach (var r in routes.AsEnumerable().Reverse())
                {
                    RoutableObject list = r.Route.GetOwner();
                    if (r.Route.GetOwner() != null)
                    {
                        list.GetRoutes().RemoveAt(r.GetSourceIndex());
                    }
                }
            }

            if (entries != null)
            {
                EnumerableExtensions2.ForEach(entries.AsEnumerable().Reverse(), x =>
                {
                    // Objects go in descending index order for the same reason, and the inactive
                    // notice is raised while the object is still in the list.
                    model.RaiseActiveChanged(x.Key, false);
                    model.GetObjects().RemoveAt(x.Key);
                });
            }
        }
        finally
        {
            model.NotifyContentChanged();
        }
    }

    public override void Apply(RackDocument model)
    {
        if (Save)
            LoadSelections(model);
        else
            SaveSelections(model);
    }

    public override void Revert(RackDocument model)
    {
        if (Save)
            SaveSelections(model);
        else
            LoadSelections(model);
    }
}
