/*
 * Dialog that edits a set-list entry's show file and banked program number, or fills in a new
 * entry when the given one has no owner. The combo offers existing show files gathered from
 * several sources. The browse button adds a file only if the file cache lists its path after
 * reading it. On OK the entry is either filled and appended to the model, or edited through the
 * model's callback, which copies both control values into it.
 */
using GuiKit;
using GuiKit.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public sealed class PathSelectionDialog : Dialog
{
    SetListModel _mod;
    SongEntry _library;
    BankSelectControl _bankSelect;
    ComboBox<string> _comboPath;
    public PathSelectionDialog(SetListModel mod, SongEntry library)
    {
        _mod = mod;
        _library = library;
        // A null owner means a new entry; OnOK makes the same test to choose between appending and
        // editing.
        this.Title = _library.GetOwner() == null ? Localizer.Localize(StringTable2.cca(-1952091914)) : Localizer.Localize(StringTable2.cca(-1952091962));
        this.Resizeable = true;
        this.MinimumSize = new Size(490, 50);
        // In the combo, a null item shows a localized placeholder and a path shows as its name and
        // folder. For example, C:\Shows\Live.cantabileshow becomes "Live (C:\Shows)". The list
        // starts from CurrentShowList with the entry's current file selected.
        this.Content = new LinearLayout(Orientation.Vertical) {
            Spacing = 5,
            Padding = new EdgeInsets(10),
            InitSubViews = new View[]
            {
                new Label(StringTable2.cca(-1952091936)),
                        new LinearLayout(Orientation.Horizontal) {
                            Width = -1,
                            Height = -2,
                            Spacing=10,
                            InitSubViews = new View[]
                            {
                                _comboPath = new ComboBox<string>
                                {
                                    Width = -1,
                                    FormatItem = (a)=> a == null ? Localizer.Localize(StringTable2.cca(-1952100417)) : string.Format("{0} ({1})", System.IO.Path.GetFileNameWithoutExtension(a), System.IO.Path.GetDirectoryName(a)),
                                    LoadItems = CurrentShowList(),
                                    SelectedItem = _library.GetSongFile(),
                                },

                                new Button(StringTable2.cca(-1952097528))
                                {
                                    Height = 23,
                                    Click = ()=>{

                                        // The file dialog opens in the songs folder, filtered by
                                        // the *.cantabileshow pattern.
                                        var dlg = new FileDialog
                                        {
                                            Directory = HostController.GetInstance().GetSongsFolder(),
                                            LoadFileTypes = new string[]
                                            {
                                                Localizer.Localize(StringTable2.cca(-1952092000)), @"*.cantabileshow"
                                            },
                                        };

                                        if (!dlg.PromptOpen())
                                            return;

                                        // The chosen path is normalised through AppHost.NormalizePath before
                                        // it is compared with the cache's known paths.
                                        string showName = AppHost.NormalizePath(dlg.FileName);
                                        // The return value is discarded; what matters is the
                                        // cache's known paths afterwards, which are checked next.
                                        FileEntryCache.GetInstance().GetItemNamesFromFile(showName);
                                        if (!FileEntryCache.GetInstance().GetKnownPaths().Contains(showName))
                                        {
                                            // A file the cache does not list after reading is
                                            // dropped without any message.
                                            return;
                                        }

                                        // Rebuilding from CurrentShowList picks up the new file
                                        // through the known paths. The selection and its change
                                        // notification are then set in code.
                                        _comboPath.Items.Clear();
                                        _comboPath.Items.AddRange(CurrentShowList());
                                        _comboPath.SelectedItem = showName;
                                        _comboPath.OnSelectionChanged();
                                    },
                                },
                            }
                        },
                        new LinearLayout(Orientation.Horizontal) {
                            Height = -2,
                            Spacing=10,
                            InitSubViews = new View[]
                            {
                                new LinearLayout(Orientation.Vertical) {
                                    Spacing = 5,
                                    Width = 150,
                                    Height = -2,
                                    InitSubViews = new View[]
                                    {
                                        new Label(StringTable2.cca(-1952092009)),
                                        _bankSelect = new BankSelectControl
                                        {
                                            Width = -1,
                                        }
                                    }
                                },
                            }
                        },
                        new OKCancelButtons(Orientation.Horizontal)
                    },
        };
        // This is set after Content is built, because _bankSelect is only assigned inside the
        // initializer above.
        _bankSelect.SetValue(_library.GetBankedProgramNumber());
    }

    /// <summary>
    /// Distinct keeps the first copy of each path and compares case-sensitively. File.Exists drops
    /// missing and null paths, and the result is sorted by bare file name. Because the query is
    /// lazy, it rereads the sources and the disk each time it is enumerated.
    /// </summary>
    IEnumerable<string> CurrentShowList()
    {
        // Get known shows
        return GetUnformattedShowList().Distinct().Where(a=>File.Exists(a)).OrderBy(a=> Path.GetFileNameWithoutExtension(a));
    }

    /// <summary>
    /// Yields candidate paths in source order; duplicates are possible and are left for
    /// CurrentShowList to remove.
    /// </summary>
    IEnumerable<string> GetUnformattedShowList()
    {
        // First the one we've been sent
        if (!string.IsNullOrEmpty(_library.GetSongFile()))
            yield return _library.GetSongFile();

        // Then the current song
        if (HostController.GetInstance().GetCurrentSong() != null && !string.IsNullOrEmpty(HostController.GetInstance().GetCurrentSong().GetFilePath()))
            yield return HostController.GetInstance().GetCurrentSong().GetFilePath();

        // Then the playlist items
        foreach (var i in _mod.GetPlaylistItems())
            yield return i.GetSongFile();

        // Recently used songs from the app shell.
        foreach (var i in AppHost.Shell.GetRecentSongs())
            yield return i;

        // Then the known paths
        foreach (string i in FileEntryCache.GetInstance().GetKnownPaths())
            yield return i;
    }

    public override void OnOK()
    {
        // A blank selection focuses the combo, shows an error and leaves the dialog open.
        if (string.IsNullOrWhiteSpace(_comboPath.SelectedItem))
        {
            _comboPath.TakeFocus();
            MessageBox.Error(StringTable2.cca(-1952091972));
            return;
        }

        if (_library.GetOwner() == null)
        {
            // Add a new one
            ApplyChanges();
            // The values are applied before insertion, and using Count as the index appends the
            // entry at the end.
            _mod.InsertSong(_mod.GetSongs().Count, _library);
        }
        else
        {
            // Edit existing one
            _mod.InsertSongWithCallback(_library, ApplyChanges);
        }

        // Closes with a true result after either the add or the edit.
        this.EndModal(true);
    }

    /// <summary>
    /// Copies both control values into the entry. It is called directly for a new entry and passed
    /// as the model's callback for an existing one.
    /// </summary>
    void ApplyChanges()
    {
        _library.SetBankedProgramNumber(_bankSelect.GetValue());
        _library.SetSongFile(_comboPath.SelectedItem);
    }
}
