using System.Collections.Generic;
using System.Linq;

namespace Cantabile.ReportingShims
{
    /// <summary>
    /// Read-only view of a set list for the printable set list template: the template reads these
    /// properties by name.
    /// </summary>
    public sealed class SetListShim
    {
        SetListModel _setList;

        public SetListShim(SetListModel setList)
        {
            _setList = setList;
        }

        public string Name => _setList.GetDisplayName();
        public string FilePath => _setList.GetFilePath();
        public int SongCount => _setList.GetPlaylistItems().Count;
        public IEnumerable<EntryShim> Items => _setList.GetSongs().Select((x, i) => new EntryShim(x, i));
        public IEnumerable<EntryShim> Songs => Items.Where(x => x.IsSong);

        /// <summary>
        /// One row of the set list: a song, or a break with a title.
        /// </summary>
        public sealed class EntryShim
        {
            ColoredItemBase _item;

            public EntryShim(ColoredItemBase item, int index)
            {
                _item = item;
                Index = index;
            }

            public int Index { get; private set; }
            public bool IsSong => _item is SongEntry;
            public bool IsBreak => _item is TitledSetting;
            public string Name => _item is SongEntry song ? song.GetSongName() : (_item as TitledSetting)?.Title;
            public string FileName => (_item as SongEntry)?.GetSongFile();
            public string ProgramNumber => _item is SongEntry song ? ProgramNumberConverter.FormatProgramNumber(song.GetBankedProgramNumber()) : null;
            public string Color => _item.GetColor().ToString();
        }
    }
}
