/// <summary>
/// Undoable removal of the binding at one index of a playlist item. The binding is captured in the
/// constructor, so the action must be created before the removal happens. Apply removes that index
/// and Revert reinserts the same object at the same index.
/// </summary>
internal sealed class IndexedSlotBinding : ReversibleAction<RackDocument>
    {
        private PlaylistItem _playlistItem;

        private int _index;

        private ParameterBinding _binding;

        public IndexedSlotBinding(PlaylistItem playlistItem, int index)
        {
            SetName(Localizer.Localize(StringTable2.Lookup(-1951938973)));
            _playlistItem = playlistItem;
            _index = index;
            _binding = playlistItem[_index];
        }

        public override void Apply(RackDocument document)
        {
            _playlistItem.RemoveItemAt(_index);
        }

        public override void Revert(RackDocument document)
        {
            _playlistItem.InsertItem(_index, _binding);
        }
    }
