/*
 * Undoable action that swaps a RackDocument's scene list for a given one and can restore the
 * previous list.
 */
using System.Collections.Generic;
using System.Linq;

internal sealed class TrackListSwapper : ReversibleAction<RackDocument> {
    private List<Scene> scenes;
    private List<Scene> previousScenes;

    public TrackListSwapper(List<Scene> scenes) {
        SetName(StringTable2.cca(-1952155218));
        this.scenes = scenes;
    }

    public override void Apply(RackDocument document) {
        // Snapshot taken only on the first Apply, so reapplying after Revert still restores the
        // original list.
        if (previousScenes == null)
            previousScenes = Enumerable.ToList<Scene>(document.GetStates());

        document.GetStates().ReplaceAll(scenes);
    }

    public override void Revert(RackDocument document) {
        document.GetStates().ReplaceAll(previousScenes);
    }
}
