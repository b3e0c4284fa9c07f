/*
 * Shows the autosave service's recordings as a selectable list whose rows each have a pin button,
 * a name and a length, and turns keys, commands and a context menu into operations on that
 * service. The constructor registers handlers on the service so that pin, unpin, move, change and
 * reload events are copied into the ListView by index. The IListProvider methods read the
 * service's recording list on demand to count and build rows. Commands act on the current
 * selection, which is mapped back to recordings by position in GetRecordings(). Rows are reused
 * views that bind one recording and repaint when the service reports that it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;

public sealed class RecordingListView : LinearLayout, IListProvider, IProvideCommandTarget
{
    /// <summary>
    /// List item indices are positions in this service's GetRecordings() list; the handlers
    /// registered in the constructor keep the ListView's rows aligned with that list.
    /// </summary>
    AutoRecorder _recordingList;
    ListView _list;
    CommandDispatcher _commandDispatcher;

    public RecordingListView() : base(Orientation.Vertical)
    {
        AutomationGroup = true;
        AutomationId = "uie.library";
        Width = -1;
        Height = -1;
        // Built around this view; GetCommandTarget hands it out for every command name.
        _commandDispatcher = new CommandDispatcher(this);
        _recordingList = HostController.GetInstance().GetAutosaveService();

        var notice = new DismissibleNoticeView();
        notice.SetMessage(Localizer.Localize("recordings_notice"));
        notice.SetVisibilityFlags(8);
        notice.SetUrl("https://help.example/recordings");

        // Setup sub views
        InitSubViews = new View[]
        {
            notice,

            _list = new ListView
            {
                Background = GuiTheme.ButtonFaceColor,
                Width = -1,
                Height = -1,
                VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar,
                HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar,
                MultiSelect = true,
                ListLayout = new VerticalListLayout()
                {
                    FixedItemHeight = 28
                },
            }
        };



        // Set only once _list exists, since it is created inside the InitSubViews initializer
        // above; the list then asks this view for counts and row views.
        _list.Provider = this;

        // Indices from the service are passed straight to the ListView, which is why both must
        // describe the same ordering.
        _recordingList.AddRecordingPinnedHandler((index, item) =>
        {
            _list.InsertItem(index);
        });

        _recordingList.AddRecordingUnpinnedHandler((index, item) =>
        {
            _list.DeleteItem(index);
        });

        // After the row moves, the current item is moved onto it with Select, so the moved
        // recording stays the single selection and repeated move up or down keeps acting on it.
        _recordingList.AddItemMovedHandler((from, to) =>
        {
            _list.MoveItem(from, to);
            _list.MoveCurrentItem(to, SelectMode.Select, true);
        });

        _recordingList.AddItemChangedHandler((index, item) =>
        {
            // When no active row exists for the index, the null check skips it; such a row gets
            // current data when GetItemView binds it later.
            var lv = _list.FindActiveItem<RecordingRow>(index);
            lv?.Refresh(item);
        });

        _recordingList.AddRecordingsReloadedHandler(() =>
        {
            _list.ReloadData();
        });
    }

    protected override void OnBoundsChanged()
    {
        base.OnBoundsChanged();
    }

    protected override void OnSubViewKeyEvent(View view, Key kk)
    {
        if (kk.EventKind == KeyEventKind.Down)
        {
            if (kk.KeyCode== KeyCodes.Enter)
            {
                // Enter toggles pinning for the whole selection, and the first selected recording
                // sets the direction: if it is pinned, every selected recording becomes unpinned.
                // Example: a pinned and an unpinned item selected in that order both end up
                // unpinned.
                bool? setPinned = null;
                foreach (var i in _list.SelectedItems)
                {
                    if (!setPinned.HasValue)
                        setPinned = !_recordingList.GetRecordings()[i].Pinned;
                    _recordingList.SetRecordingPinned(_recordingList.GetRecordings()[i], setPinned.Value);
                }
                return;
            }


            // The count check keeps Ctrl+A from moving to index -1 on an empty list; the first
            // move selects row 0 and the second extends the selection to the last row.
            if (kk.CharCode=='A' && Keyboard.IsKeyPressed(KeyCodes.Ctrl) && _recordingList.GetRecordings().Count > 0)
            {
                // Select all items
                _list.MoveCurrentItem(0, SelectMode.Select, true);
                _list.MoveCurrentItem(_recordingList.GetRecordings().Count - 1, SelectMode.Extend, true);
                return;
            }
        }

        // Key-up events and other keys fall through to the base handling.
        base.OnSubViewKeyEvent(view, kk);
    }


    /// <summary>
    /// Called by a RecordingRow's pin button for the recording that row is bound to.
    /// </summary>
    void TogglePin(SampleEntry rec)
    {
        _recordingList.SetRecordingPinned(rec, !rec.Pinned);
    }

    void IListProvider.SetList(ListView list)
    {
    }


    int IListProvider.GetItemCount()
    {
        return _recordingList.GetRecordings().Count;
    }

    bool IListProvider.IsHeaderItem(int item)
    {
        return false;
    }


    View IListProvider.GetItemView(int item)
    {
        // Reuses a retired row when one is available; either way Bind replaces its recording.
        var row = _list.GetReusableView<RecordingRow>();
        if (row == null)
            row = new RecordingRow();

        var rec = _recordingList.GetRecordings()[item];
        row.Bind(rec);
        return row;
    }

    double IListProvider.GetItemHeight(int item)
    {
        return 28;
    }

    void IListProvider.OnItemClicked(int item, PointerKind kind)
    {
    }

    ICommandTarget IProvideCommandTarget.GetCommandTarget(string commandName)
    {
        return _commandDispatcher;
    }


    [CommandState("edit.delete")]
    [CommandState("edit.deleteKeepConnections")]
    [CommandState("edit.rename")]
    CommandState EditDeleteCommandState()
    {
        // Delete, delete-keeping-connections and rename share this state, though DoRename still
        // does nothing unless exactly one item is selected.
        return _list.SelectedItems.Any() ? CommandState.Enabled : CommandState.Disabled;
    }

    IEnumerable<SampleEntry> RecordingsFromSelection()
    {
        // Selected indices at or beyond the current count are dropped, so an index with no
        // recording behind it is never used.
        return _list.SelectedItems.Where(x => x < _recordingList.GetRecordings().Count).Select(x => _recordingList.GetRecordings()[x]);
    }

    [Command("edit.deleteKeepConnections")]
    [Command("edit.delete")]
    void DoEditDelete()
    {
        // Taken as a list first so deleting recordings does not change the sequence while it is
        // walked.
        var selected = RecordingsFromSelection().ToList();
        if (selected.Count == 0)
            return;

        // A single confirmation covers the whole selection when any item is pinned; declining
        // cancels every deletion.
        var pinned = selected.Count(x => x.Pinned);
        if (pinned > 0)
        {
            if (!MessageBox.PromptYesNo("One or more selected items are pinned, do you really want to delete them?"))
                return;
        }

        foreach (var i in selected)
        {
            _recordingList.DeleteRecording(i);
        }
    }

    [Command("view.openInShell")]
    void DoViewOpenInShell()
    {
        var files = RecordingsFromSelection().ToList();
        if (files.Count == 0)
            return;

        // Gathers FindAudioFile results for all selected recordings, then FindAnyAudioFile
        // results, with nulls removed; if none remain, the service's folder is opened instead.
        var filenames = files.Select(x => x.FindAudioFile()).Concat(files.Select(x => x.FindAnyAudioFile())).Where(x => x != null);
        if (filenames.Any())
        {
            Platform.SelectFilesInShell(filenames);
        }
        else
        {
            Platform.OpenFolderInShell(_recordingList.Location);
        }
    }

    int GetFirstSelectedIndex()
    {
        // Returns -1 unless exactly one item is selected and it lies within the recording list;
        // callers treat a negative value as nothing to act on.
        if (_list.SelectedItems.Count() != 1)
            return -1;

        int index = _list.SelectedItems.First();
        if (index >= _recordingList.GetRecordings().Count)
            return -1;

        return index;
    }

    [CommandState("edit.moveUp")]
    CommandState MoveUpCommandState()
    {
        // Index 0 cannot move up, and -1 also fails this test.
        return GetFirstSelectedIndex() > 0 ? CommandState.Enabled : CommandState.Disabled;
    }

    [CommandState("edit.moveDown")]
    CommandState MoveDownCommandState()
    {
        int index = GetFirstSelectedIndex();
        // Example: with 5 recordings and index 4 selected, 4 + 1 < 5 is false, so moving down is
        // disabled.
        return (index >= 0 && index + 1 < _recordingList.GetRecordings().Count) ? CommandState.Enabled : CommandState.Disabled;
    }

    [Command("edit.moveUp")]
    void DoMoveUp()
    {
        var index = GetFirstSelectedIndex();
        if (index > 0)
        {
            _recordingList.MoveRecording(index, index - 1);
        }
    }

    [Command("edit.moveDown")]
    void DoMoveDown()
    {
        var index = GetFirstSelectedIndex();
        if (index < 0)
            return;

        if (index + 1 < _recordingList.GetRecordings().Count)
        {
            _recordingList.MoveRecording(index, index + 1);
        }
    }

    [Command("edit.rename")]
    void DoRename()
    {
        var index = GetFirstSelectedIndex();
        if (index < 0)
            return;

        var rec = _recordingList.GetRecordings()[index];
        string filename = rec.Name;
        var prefix = string.Empty;

        // Only the part before the first directory separator is split off: with a name of folder,
        // separator, take1, the prefix keeps the folder and separator and the dialog edits only
        // take1. A separator at position 0 leaves the whole name editable.
        int ofs = filename.IndexOf(System.IO.Path.DirectorySeparatorChar);
        if (ofs > 0)
        {
            prefix = filename.Substring(0, ofs + 1);
            filename = filename.Substring(ofs + 1);
        }

        // The validator throws when a different recording already has the new name; the recording
        // being renamed may keep its own name.
        var dlg = new TextPromptDialog(Localizer.Localize("Specify new filename for recording"), filename, (x) =>
        {
            var exists = _recordingList.FindRecording(prefix + x);
            if (exists != null && exists != rec)
            {
                throw new InvalidOperationException(Localizer.Localize("A recording with this name already exists"));
            }
        });

        if (!dlg.DoModal())
            return;


        // Errors from renaming are shown to the user instead of escaping the command.
        try
        {
            _recordingList.RenameRecording(rec, prefix + dlg.GetEnteredText());
        }
        catch (Exception x)
        {
            MessageBox.Error(x.Message);
        }
    }


    [CommandState("recordings|edit.deleteUnpinned")]
    CommandState DeleteUnplannedCommandState()
    {
        // Enabled while at least one recording is unpinned.
        return _recordingList.GetRecordings().Any(x => !x.Pinned) ? CommandState.Normal : CommandState.Disabled;
    }

    [Command("recordings|edit.deleteUnpinned")]
    void DoDeleteUnpinned()
    {
        // Snapshot of the unpinned recordings, so deleting does not change the sequence while it
        // is walked.
        foreach (var item in _recordingList.GetRecordings().Where(x => !x.Pinned).ToList())
        {
            _recordingList.DeleteRecording(item);
        }
    }

    [CommandState("recordings|edit.clearList")]
    CommandState ClearListCommandState()
    {
        return _recordingList.GetRecordings().Count > 0 ? CommandState.Normal : CommandState.Disabled;
    }

    [Command("recordings|edit.clearList")]
    void DoClearList()
    {
        _recordingList.ClearRecordings();
        // Reloads the ListView after clearing.
        _list.ReloadData();
    }


    public override void OnContextMenu(PointerKind kind, View view, Vector? location)
    {
        // With no location the menu was opened from the keyboard, so it is anchored at x 120,
        // level with the centre of the current row converted from the list's content coordinates
        // into this view's; with no current item either, (5, 5) is used below.
        if (!location.HasValue && _list.CurrentItem!=-1)
        {
            // Keyboard context menu
            var rect = _list.ListLayout.GetItemRect(_list.CurrentItem);
            location=new Vector(120, _list.ContentView.ConvertCoordsTo(this, rect.Center).Y);
        }

        var menu = CreateRecordingMenu();

        // One "open in" item is added for each MediaPlayerRack in the current song, and only when
        // the selected recordings have at least one audio file.
        var providers = HostController.GetInstance().GetCurrentSong().GetObjects().OfType<MediaPlayerRack>().ToList();
        if (providers.Count > 0)
        {
            var selectedFiles = new List<string>();
            foreach (var t in RecordingsFromSelection())
            {
                if (t.FindAnyAudioFile() != null)
                    selectedFiles.Add(t.FindAnyAudioFile());
                if (t.FindAudioFile() != null)
                    selectedFiles.Add(t.FindAudioFile());
            }

            if (selectedFiles.Count > 0)
            {
                menu.Items.Add(new MenuSeparator());
                foreach (var p in providers)
                {
                    menu.Items.Add(new ExportMenuItem(selectedFiles, p));
                }
            }
        }

        TrackPopupMenu(menu, location ?? new Vector(5, 5), kind);
    }



    /// <summary>
    /// Items name their commands by string; the handlers are the attributed methods reached through
    /// the command target.
    /// </summary>
    static Menu CreateRecordingMenu()
    {
        // Create menu
        return new Menu(null)
        {
            InitItems = new MenuBase[]
            {
                new MenuItem(Localizer.Localize("rename"), "edit.rename"), 
                new MenuSeparator(),
                new MenuItem(Localizer.Localize("toggle_pinned"), "edit.togglePin"),
                new MenuItem(Localizer.Localize("delete"), "edit.delete"),
                new MenuItem(Localizer.Localize("delete_keep_connections"), "edit.deleteKeepConnections"),
                new MenuSeparator(),
                new MenuItem(Localizer.Localize("clear_list"), "edit.clearList"),
                new MenuItem(Localizer.Localize("delete_unpinned"), "edit.deleteUnpinned"),
                new MenuSeparator(),
                new MenuItem(Platform.IsWindows ? Localizer.Localize("show_in_explorer") : Localizer.Localize("show_in_finder"), "view.openInShell"),
            },
        };
    }




    /// <summary>
    /// A reusable row that binds one recording and shows its pin state, name and rounded length.
    /// </summary>
    sealed class RecordingRow : ListViewRow
    {
        Label _nameLabel;
        Label _lengthLabel;
        Button _pinButton;
        SampleEntry _recording;

        public RecordingRow()
        {
            Background = new SelectDrawable(GuiTheme.ButtonFaceColor, null, GuiTheme.SelectedRowGradient, null, null, GuiTheme.SelectedRowGradient, null, null, GuiTheme.SelectedRowGradient);

            // The pin button looks up the enclosing RecordingListView and toggles whichever
            // recording this row is currently bound to.
            var layout = new LinearLayout(Orientation.Horizontal)
            {
                Gravity = Gravity.Left | Gravity.CenterVertical,
                Spacing = 5,
                InitSubViews = new View[]
                {
                    _pinButton = new Button(string.Empty)
                    {
                        Width = 24,
                        Height = -1,
                        Image = PinImage,
                        TakesFocus = false,
                        Click = () => SuperviewOfType<RecordingListView>().TogglePin(_recording),
                    },
                    _nameLabel = new Label
                    {
                        Text = string.Empty,
                        Font = GuiTheme.BoldFont,
                        Width = -1,
                        Height = -2,
                        TextColor = NameColor,
                        Multiline = false,
                    },
                    _lengthLabel = new Label
                    {
                        Text = string.Empty,
                        Font = GuiTheme.DefaultFont,
                        Width = -2,
                        Height = -2,
                        TextColor = LengthColor,
                        Multiline = false,
                        MarginRight = 10,
                    },
                },
            };

            SubViews.Add(layout);
        }

        /// <summary>
        /// Checked stands for pinned, since Refresh copies Pinned into StateChecked; options run
        /// from the most specific selected states to an unconditional fallback last.
        /// </summary>
        static SelectDrawable PinImage = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
        {
            new StyleSelector<IDrawable>.Option(ControlState.Checked | ControlState.Selected | ControlState.Focused, new ImageDrawable("pinned_selected", Gravity.Center)),
            new StyleSelector<IDrawable>.Option(ControlState.Checked | ControlState.Selected | ControlState.Hover, new ImageDrawable("pinned_selected", Gravity.Center)),
            new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Focused, new ImageDrawable("unpinned_selected", Gravity.Center)),
            new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Hover, new ImageDrawable("unpinned_selected", Gravity.Center)),
            new StyleSelector<IDrawable>.Option(ControlState.Checked, new ImageDrawable("pinned", Gravity.Center)),
            new StyleSelector<IDrawable>.Option(new ImageDrawable("unpinned", Gravity.Center)),
        });

        /// <summary>
        /// Length text uses the error colour and the name uses the success colour, except on a
        /// selected row that is focused or hovered, where both use the backdrop colour.
        /// </summary>
        static SelectColor LengthColor = new SelectColor(new StyleSelector<Color>.Option[]
        {
            new StyleSelector<Color>.Option(ControlState.Selected | ControlState.Focused, GuiTheme.BackdropColor),
            new StyleSelector<Color>.Option(ControlState.Selected | ControlState.Hover, GuiTheme.BackdropColor),
            new StyleSelector<Color>.Option(GuiTheme.ErrorColor),
        });

        static SelectColor NameColor = new SelectColor(new StyleSelector<Color>.Option[]
        {
            new StyleSelector<Color>.Option(ControlState.Selected | ControlState.Focused, GuiTheme.BackdropColor),
            new StyleSelector<Color>.Option(ControlState.Selected | ControlState.Hover, GuiTheme.BackdropColor),
            new StyleSelector<Color>.Option(GuiTheme.SuccessColor),
        });

        protected override void OnViewRetired()
        {
            // Drops the bound recording when the row is retired, so a row waiting for reuse holds
            // no reference until Bind sets a new one.
            _recording = null;
            base.OnViewRetired();
        }

        public void Bind(SampleEntry rec)
        {
            _recording = rec;
            Refresh(rec);
        }

        public void Refresh(SampleEntry rec)
        {
            _nameLabel.Text = rec.Name;
            _pinButton.StateChecked = rec.Pinned;
            // Rounds to the nearest whole second before splitting into minutes and seconds: 125.6
            // becomes 126, shown as 2:06.
            int totalSeconds = (int)(_recording.Length + 0.5);
            _lengthLabel.Text = string.Format("{0}:{1:00}", totalSeconds / 60, totalSeconds % 60);
        }
    }

    class ExportMenuItem : MenuItem
    {
        MediaPlayerRack _rack;
        List<string> _selectedFiles;

        /// <summary>
        /// The caption comes from the localized format with the rack's name filled in; no command
        /// name is given, so the click is handled by OnClicked.
        /// </summary>
        public ExportMenuItem(List<string> selectedFiles, MediaPlayerRack rack) : base(string.Format(Localizer.Localize("open_in_0"), rack.ReadName()), null)
        {
            _rack = rack;
            _selectedFiles = selectedFiles;
        }

        protected override void OnClicked()
        {
            // Passes the rack, its current files and the selected paths to EnumerateFiles and adds
            // the resulting entries to the rack.
            IEnumerable<SongSettings> files = MediaPlayerRack.EnumerateFiles(_rack, _rack.GetFiles(), _selectedFiles);
            _rack.AddFiles(files);
        }
    }
}
