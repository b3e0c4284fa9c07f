/*
 * Undoable command that replaces a set list's songs with a given list. The first Apply snapshots
 * the current songs, and Revert restores that snapshot.
 */
using System.Collections.Generic;

internal sealed class ReplaceItemsCommand : ReversibleAction<SetListModel>
{
    private List<ColoredItemBase> _newRoute;
    private List<ColoredItemBase> _oldState;

    public ReplaceItemsCommand(List<ColoredItemBase> newRoute)
    {
        SetName(StringTable2.cca(-1952180699));
        _newRoute = newRoute;
    }

    public override void Apply(SetListModel route)
    {
        // Snapshot only once, so a redo after Revert keeps the true original.
        if (_oldState == null)
        {
            _oldState = new List<ColoredItemBase>(route.GetSongs());
        }

        route.GetSongs().ReplaceAll(_newRoute);
    }

    public override void Revert(SetListModel route)
    {
        route.GetSongs().ReplaceAll(_oldState);
    }
}
