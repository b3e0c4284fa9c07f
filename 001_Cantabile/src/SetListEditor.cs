/*
 * Runs the commands of a set-list editor: undo and redo, clipboard, delete, reorder, rename,
 * program numbers, colour, adding songs and breaks, saving, and exports. Each command is a method
 * tagged with a Command, CommandState or CommandText attribute carrying its command id, and
 * callers reach them through the CommandDispatcher returned by GetCommandTarget. The set list and
 * the selection are read from the host on every access, so no copy of either is kept here. Edits
 * are wrapped in BeginBatch/EndBatch on the set list's history so one command becomes one undo
 * step. The save prompts chain from ConfirmSetListSave through EnsureSongsSaved to SaveSongs, and
 * a false result anywhere means the caller should stop.
 */
using Cantabile;
using GuiKit;
using GuiKit.DataTransfer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Also serves as the ColorTarget for the selection, through the explicit Color property further
/// down.
/// </summary>
public sealed class SetListEditor : ColorTarget
{
    /// <summary>
    /// Source of the set list, the selected row indices, the paste insert location, the lock check
    /// and song reloads.
    /// </summary>
    IListHost _host;
    CommandDispatcher _dispatcher;

    public SetListEditor(IListHost host)
    {
        // The host is stored before the dispatcher is built, because the dispatcher is handed this
        // instance.
        _host = host;
        _dispatcher = new CommandDispatcher(this);
    }

    /// <summary>
    /// Callers route commands through the dispatcher rather than calling the tagged methods
    /// directly.
    /// </summary>
    public ICommandTarget GetCommandTarget()
    {
        return _dispatcher;
    }

    /// <summary>
    /// Fetched from the host on each read, so it can be null and can change between two reads; only
    /// some methods check for null.
    /// </summary>
    SetListModel SetList
    {
        get { return _host.GetSetList(); }
    }

    /// <summary>
    /// Maps the host's selected indices to items, dropping any index at or beyond the item count;
    /// with 3 items and selection {1, 5} only item 1 comes back. The result is lazy, so each
    /// enumeration asks the host again.
    /// </summary>
    IEnumerable<ColoredItemBase> GetSelectedEntities()
    {
        if (SetList == null)
            return Enumerable.Empty<ColoredItemBase>();

        int count = SetList.GetSongs().Count;
        return _host.GetSelectedIndicies().Where(x => x < count).Select(x => SetList.GetSongs()[x]);
    }

    /// <summary>
    /// Gives -1 unless exactly one index is selected and it is below the item count; with 5 items,
    /// {2} gives 2, while {2, 3} or {7} give -1.
    /// </summary>
    public int GetSingleSelectedIndex()
    {
        if (_host.GetSelectedIndicies().Count() != 1)
            return -1;

        int index = _host.GetSelectedIndicies().First();
        if (index >= SetList.GetSongs().Count)
            return -1;

        return index;
    }

    #region Song dependency handling

    /// <summary>
    /// Returns true when the caller may go on and false when the user cancelled. An empty sequence
    /// returns true at once.
    /// </summary>
    public bool SaveSongs(IEnumerable<SongProject> songs)
    {
        // Check to see if any songs are outstanding
        if (!songs.Any())
            return true;

        // AutoSaveSongs has three states: true saves, false commits without saving, and null asks
        // the user.
        if (AppHost.Shell.AutoSaveSongs.HasValue)
        {
            if (AppHost.Shell.AutoSaveSongs.Value)
            {
                // Save
                EnumerableExtensions2.ForEach(songs, x => x.SaveAs(x.GetFilePath(), true));
            }
            else
            {
                // Don't save
                EnumerableExtensions2.ForEach(songs, x => x.CommitModified());
            }

            return true;
        }
        else
        {
            // Duplicates are removed only for the picker dialog. The automatic branches above run
            // on the sequence as given.
            songs = songs.Distinct();
            var dlg = new ItemPickerDialog4(songs);
            // The dialog's result becomes the answer, so cancelling it makes SaveSongs return
            // false.
            return dlg.DoModal();
        }
    }

    /// <summary>
    /// Modified songs only need handling while the set list is preloading. With no set list, or no
    /// preloading, this returns true without prompting.
    /// </summary>
    public bool EnsureSongsSaved()
    {
        if (SetList == null)
            return true;

        if (!SetList.IsPreloading())
            return true;

        // Check for any modified songs
        return SaveSongs(HostController.GetInstance().GetDocumentStore().GetItems().OfType<SongProject>().Where(x => x.IsModifiedFlag()));
    }

    /// <summary>
    /// Returns false when the user cancels, so a caller such as Command_NewSetList can stop. Songs
    /// are settled first, then the set list.
    /// </summary>
    public bool ConfirmSetListSave()
    {
        if (!EnsureSongsSaved())
            return false;

        // This checks the HostController's current set list, which may differ from the
        // host-supplied SetList used elsewhere.
        if (HostController.GetInstance().GetCurrentSetList() == null)
            return true;

        if (!HostController.GetInstance().GetCurrentSetList().IsBusy())
            return true;

        // Prompt for saving set list
        if (AppHost.Shell.AutoSaveSetLists == null)
        {
            switch (MessageBox.PromptYesNoCancel(string.Format(Localizer.Localize(Strings.SavePrompt_Text), HostController.GetInstance().GetCurrentSetList().GetDisplayName())))
            {
                case MessageBox.Result.Yes:
                    return SaveSetList();

                case MessageBox.Result.No:
                    break;

                default:
                    return false;
            }
        }
        else if (AppHost.Shell.AutoSaveSetLists == true)
        {
            return SaveSetList();
        }

        return true;
    }

    /// <summary>
    /// A set list that has never been saved has no path, so it goes through the Save As dialog.
    /// Otherwise RenameSetList is called with no new path.
    /// </summary>
    public bool SaveSetList()
    {
        if (HostController.GetInstance().GetCurrentSetList().GetFilePath() == null)
            return SaveSetListAs(false);
        else
            return HostController.GetInstance().RenameSetList(null, false);
    }

    /// <summary>
    /// Prompts for a path and passes it to RenameSetList together with copy. The save-copy command
    /// passes true and the other callers pass false.
    /// </summary>
    public bool SaveSetListAs(bool copy)
    {
        var dlg = new FileDialog();
        dlg.LoadFileTypes = new string[] { Localizer.Localize(Strings.FileType_SetList), Strings.FileType_All };
        dlg.FileName = HostController.GetInstance().GetCurrentSetList().GetFilePath();

        // The dialog opens in the set lists folder only when the set list has no path yet.
        // Otherwise it starts at the existing file.
        if (string.IsNullOrEmpty(dlg.FileName))
            dlg.Directory = DirectoryHelper.EnsureDirectory(HostController.GetInstance().GetSetListsFolder());

        // Reprompts until the chosen name ends with the set list extension, compared
        // case-insensitively. Cancelling at any point returns false.
        while (true)
        {
            if (!dlg.PromptSave())
                return false;

            if (dlg.FileName.EndsWith(Constants.SETLIST_EXTENSION, StringComparison.CurrentCultureIgnoreCase))
                break;

            MessageBox.Error(Strings.Error_WrongExtension);
        }

        return HostController.GetInstance().RenameSetList(dlg.FileName, copy);
    }

    /// <summary>
    /// Appends song files to the end of the set list in one undo step, after asking the user about
    /// files already in it.
    /// </summary>
    public void AddSongFiles(IEnumerable<string> tracks)
    {
        List<string> tracksList = tracks.ToList();
        // Any file without the song extension stops the whole add with a warning, and nothing from
        // the batch is inserted.
        if (tracks.Any(x => !x.EndsWith(Constants.CANTABILE_SONG_EXTENSION, StringComparison.InvariantCultureIgnoreCase)))
        {
            MessageBox.Warning(Strings.SetListEditor_Error_NotASong);
            return;
        }

        // See if this set list already contains one or more of these tracks and prompt as appropraite
        bool addExisting = true;
        // Paths are compared with exact, case-sensitive string equality.
        if (SetList.GetPlaylistItems().Any(x => tracksList.Contains(x.GetSongFile())))
        {
            // A single duplicate gets a Yes/No where No abandons the whole add. With several
            // files, No means skip only the ones already present. If the set list holds A and the
            // user adds [A, B] and answers No, only B is added.
            if (tracksList.Count == 1)
            {
                if (!MessageBox.PromptYesNo(Strings.PromptYesNo_SetListAlreadyContains))
                    return;
            }
            else
            {
                addExisting = MessageBox.PromptYesNo(Strings.PromptYesNo_SetListAlreadyContainsMultiple);
            }
        }

        // Add them all
        bool undoStarted = false;
        foreach (var track in tracksList)
        {
            // When existing files are skipped, a path repeated inside the batch is added once,
            // because its first copy is already in the list when the second is checked.
            if (addExisting || !SetList.GetPlaylistItems().Any(x => x.GetSongFile() == track))
            {
                // The undo batch opens only when the first song is actually inserted, so a batch
                // where every file is skipped leaves no empty undo step. The label follows the
                // batch size, not the number inserted.
                if (!undoStarted)
                {
                    SetList.GetHistory().BeginBatch(tracksList.Count == 1 ? Localizer.Localize(Strings.EditorInstance_Undo_AddSongToSetList) : Localizer.Localize(Strings.EditorInstance_Undo_AddMultipleSongsToSetList));
                    undoStarted = true;
                }

                // Insert the song
                var entity = new SongEntry();
                entity.SetSongFile(track);
                // The program number is worked out again from the items present at that moment, so
                // it takes in the songs inserted earlier in this loop.
                entity.SetBankedProgramNumber(ProgramNumberConverter.GetNextProgramNumber(SetList.GetPlaylistItems().Select(x => x.GetBankedProgramNumber())));
                SetList.InsertSong(SetList.GetSongs().Count, entity);
            }
        }

        if (undoStarted)
        {
            SetList.GetHistory().EndBatch();
        }

        // Refresh set list
        SongProject currentSong = HostController.GetInstance().GetCurrentSong();
        if (currentSong != null)
            SetList.SetCurrentByName(currentSong.GetFilePath());
    }

    #endregion

    #region Editor

    /// <summary>
    /// Undo is hidden both when there is no set list and when the history has nothing to undo.
    /// </summary>
    [CommandState("edit.undo")]
    CommandState Editor_UndoEditorState()
    {
        if (SetList == null)
            return CommandState.Hide;

        if (!SetList.GetHistory().HasTop())
            return CommandState.Hide;

        return CommandState.Enabled;
    }

    [CommandState("edit.redo")]
    CommandState Editor_RedoEditorState()
    {
        if (SetList == null)
            return CommandState.Hide;

        if (!SetList.GetHistory().HasForward())
            return CommandState.Hide;

        return CommandState.Enabled;
    }


    [Command("edit.undo")]
    void Editor_UndoEditor()
    {
        // PopScreen is the history's undo step, and GoForward below is its redo step.
        SetList.GetHistory().PopScreen(SetList);
    }

    [Command("edit.redo")]
    void Editor_RedoEditor()
    {
        SetList.GetHistory().GoForward(SetList);
    }

    /// <summary>
    /// Returns null when there is nothing to undo. Like the redo text it reads SetList without a
    /// null check.
    /// </summary>
    [CommandText("edit.undo")]
    string Editor_UndoEditorText()
    {
        if (SetList.GetHistory().HasTop())
            return string.Format(Localizer.Localize(Strings.EditorInstance_UndoEditor_Template), SetList.GetHistory().GetTopName());
        else
            return null;
    }

    [CommandText("edit.redo")]
    string Editor_RedoEditorText()
    {
        if (SetList.GetHistory().HasForward())
            return string.Format(Localizer.Localize(Strings.EditorInstance_RedoEditor_Template), SetList.GetHistory().GetForwardName());
        else
            return null;
    }

    /// <summary>
    /// One state method serves eight commands: each is shown only while at least one selected index
    /// maps to an item.
    /// </summary>
    [CommandState("edit.delete")]
    [CommandState("edit.decrementFine")]
    [CommandState("edit.cut")]
    [CommandState("edit.copy")]
    [CommandState("edit.decrementCoarse")]
    [CommandState("edit.incrementFine")]
    [CommandState("edit.incrementCoarse")]
    [CommandState("edit.deleteKeepConnections")]
    CommandState SelectionRelevantState()
    {
        if (!GetSelectedEntities().Any())
            return CommandState.Hide;

        return CommandState.Enabled;
    }

    /// <summary>
    /// Both delete commands do the same work here.
    /// </summary>
    [Command("edit.delete")]
    [Command("edit.deleteKeepConnections")]
    void Editor_Delete()
    {
        // The selection is copied into a list first, because GetSelectedEntities is a lazy query
        // over row indices that would shift as items are removed.
        var selectedEntities = GetSelectedEntities().ToList();
        if (selectedEntities.Count == 0)
            return;

        // Check if any songs are outstanding
        if (SetList.IsPreloading())
        {
            // Only songs whose document exists and is flagged modified are passed on.
            var outstanding = selectedEntities.OfType<SongEntry>().Where(x => x.GetDocument() != null && x.GetDocument().IsModifiedFlag()).Select(x => x.GetDocument());
            if (!SaveSongs(outstanding))
                return;
        }

        // All removals form one undo step, labelled by how many items were selected.
        SetList.GetHistory().BeginBatch(selectedEntities.Count == 1 ? Localizer.Localize(Strings.EditorInstance_Undo_DeleteSetListEntity) : Localizer.Localize(Strings.EditorInstance_Undo_DeleteMultipleSetListEntities));
        foreach (var e in selectedEntities)
        {
            SetList.RemoveSong(e);
        }
        SetList.GetHistory().EndBatch();
    }

    [Command("edit.copy")]
    void Editor_Copy()
    {
        var entitiesToCopy = GetSelectedEntities().ToList();
        if (entitiesToCopy.Count == 0)
            return;

        var trans = new DataBundle();
        // The selected items are stored on the clipboard as one serialized list under the set
        // list's own clipboard format.
        trans.Add(Constants.SETLIST_ENTITY_CLIPBOARD_FORMAT, Serializer.Serialize(entitiesToCopy, SerializeOptions.None));
        trans.SetClipboard();
    }

    [Command("edit.cut")]
    void Editor_Cut()
    {
        // Copy runs first, so if Editor_Delete stops at the save prompt the items are still on the
        // clipboard but stay in the list.
        Editor_Copy();
        Editor_Delete();
    }

    [CommandState("edit.paste")]
    CommandState Editor_PasteState()
    {
        // Paste is shown only while the clipboard holds the set list format.
        if (DataBundle.QueryClipboardFormat(Constants.SETLIST_ENTITY_CLIPBOARD_FORMAT))
            return CommandState.Enabled;
        else
            return CommandState.Hide;
    }

    [Command("edit.paste")]
    void Editor_Paste()
    {
        var trans = DataBundle.FromClipboard();
        if (!trans.QueryFormat(Constants.SETLIST_ENTITY_CLIPBOARD_FORMAT))
            return;

        // Reads the list written by Editor_Copy. A null result pastes nothing.
        var entitiesToPaste = Serializer.Deserialize<List<ColoredItemBase>>(trans.GetData<string>(Constants.SETLIST_ENTITY_CLIPBOARD_FORMAT), SerializeOptions.None);
        if (entitiesToPaste == null)
            return;

        int insertLocation = _host.GetInsertLocation();

        // Pasted songs are numbered from the next program number after the existing ones, and
        // breaks keep their content. If the next number is 10, pasting [song, break, song] gives
        // 10 and 11 to the songs.
        int neatestProgramNumber = ProgramNumberConverter.GetNextProgramNumber(SetList.GetPlaylistItems().Select(x => x.GetBankedProgramNumber()));

        SetList.GetHistory().BeginBatch(Strings.EditorInstance_Undo_Paste);

        foreach (var entity in entitiesToPaste)
        {
            SongEntry song = entity as SongEntry;
            if (song != null)
            {
                song.SetBankedProgramNumber(neatestProgramNumber);
                neatestProgramNumber = ProgramNumberConverter.AddClamped(neatestProgramNumber, 1);
            }

            // Items go in consecutively from the host's insert location, keeping clipboard order.
            SetList.InsertSong(insertLocation++, entity);
        }

        SetList.GetHistory().EndBatch();
    }

    /// <summary>
    /// Unlike GetSelectedEntities, this also drops negative indices, through IsValidEntityIndex.
    /// </summary>
    IEnumerable<int> GetSelectedIndicies()
    {
        return _host.GetSelectedIndicies().Where(x => IsValidEntityIndex(x));
    }

    BasicColor ColorTarget.Color
    {
        get
        {
            // Reports the shared colour when all selected items have the same one, and Auto for
            // mixed colours or an empty selection.
            var sles = GetSelectedEntities().FirstOrDefault();
            if (sles != null)
            {
                var ret = sles.GetColor();
                if (GetSelectedEntities().All(x => x.GetColor() == ret))
                    return ret;
                else
                    return BasicColor.Auto;
            }
            else
            {
                return BasicColor.Auto;
            }
        }

        // Recolours every selected item in one undo step.
        set
        {
            SetList.GetHistory().BeginBatch(Localizer.Localize(Strings.EditorInstance_Undo_PickSetListColor));
            EnumerableExtensions2.ForEach(GetSelectedEntities(), x => SetList.SetSongColor(x, value));
            SetList.GetHistory().EndBatch();
        }
    }

    /// <summary>
    /// Move Up is shown only when the topmost selected row has a row above it.
    /// </summary>
    [CommandState("edit.moveUp")]
    CommandState Editor_MoveUpState()
    {
        if (!GetSelectedIndicies().Any())
            return CommandState.Hide;

        int minSelected = GetSelectedIndicies().Min(x => x);
        if (minSelected <= 0)
            return CommandState.Hide;

        return CommandState.Enabled;
    }

    /// <summary>
    /// Move Down is shown only when a row exists after the lowest selected row.
    /// </summary>
    [CommandState("edit.moveDown")]
    CommandState Editor_MoveDownState()
    {
        if (!GetSelectedIndicies().Any())
            return CommandState.Hide;

        int maxSelected = GetSelectedIndicies().Max();
        if (maxSelected < 0 || maxSelected + 1 >= SetList.GetSongs().Count)
            return CommandState.Hide;

        return CommandState.Enabled;
    }

    [Command("edit.moveUp")]
    void Editor_MoveUp()
    {
        if (!GetSelectedIndicies().Any())
            return;

        // Only the first and last selected rows are used, so gaps in the selection are ignored.
        int minSelected = GetSelectedIndicies().Min(x => x);
        int maxSelected = GetSelectedIndicies().Max(x => x);

        if (minSelected > 0)
        {
            // Passes the row above the selection and the last selected row; selecting rows 3 to 5
            // gives MoveSong(2, 5).
            SetList.MoveSong(minSelected - 1, maxSelected);
        }
    }

    [Command("edit.moveDown")]
    void Editor_MoveDown()
    {
        if (!GetSelectedIndicies().Any())
            return;

        int minSelected = GetSelectedIndicies().Min(x => x);
        int maxSelected = GetSelectedIndicies().Max(x => x);

        // With 8 rows and rows 3 to 5 selected, this calls MoveSong(6, 3).
        if (maxSelected >= 0 && maxSelected + 1 < SetList.GetSongs().Count)
        {
            SetList.MoveSong(maxSelected + 1, minSelected);
        }
    }

    /// <summary>
    /// Rename works on any single valid selection, whether a song or a break.
    /// </summary>
    [CommandState("edit.rename")]
    CommandState Editor_RenameState()
    {
        int index = GetSingleSelectedIndex();
        if (index < 0)
            return CommandState.Hide;

        return CommandState.Enabled;
    }

    /// <summary>
    /// The editor dialog is offered only when the single selected item is a song.
    /// </summary>
    [CommandState("edit.showEditor")]
    CommandState Editor_ShowEditorState()
    {
        int index = GetSingleSelectedIndex();
        if (index < 0)
            return CommandState.Hide;

        ColoredItemBase sle = SetList.GetSongs()[index];
        if (sle is SongEntry)
            return CommandState.Enabled;
        else
            return CommandState.Hide;
    }

    [Command("edit.showEditor")]
    void Editor_ShowEditor()
    {
        int index = GetSingleSelectedIndex();
        if (index < 0)
            return;

        ColoredItemBase entity = SetList.GetSongs()[index];

        SongEntry song = entity as SongEntry;
        if (song != null)
        {
            // The dialog is given the set list along with the selected song.
            var dlg = new PathSelectionDialog(SetList, song);
            dlg.DoModal();
        }
    }

    [CommandText("edit.showEditor")]
    string Editor_ShowEditorText()
    {
        return Localizer.Localize(Strings.EditorInstance_ShowEditor_EditSetting);
    }

    /// <summary>
    /// Renames the single selected song or break. A song is renamed on disk as well as in the list,
    /// while a break only changes its title.
    /// </summary>
    [Command("edit.rename")]
    void Editor_Rename()
    {
        int index = GetSingleSelectedIndex();
        if (index < 0)
            return;

        ColoredItemBase entity = SetList.GetSongs()[index];

        SongEntry song = entity as SongEntry;
        if (song != null)
        {
            var dlg = new TextPromptDialog(Localizer.Localize(Strings.EditorInstance_RenameSong_PromptTitle), song.GetSongName(), delegate(string newName) 
            {
                // Rename song file
                string newSongFile = Path.Combine(Path.GetDirectoryName(song.GetSongFile()), newName + Constants.CANTABILE_SONG_EXTENSION);
                // When related files are to be processed, SongFileLinker moves the song together
                // with its related extensions. If it returns false, OperationCanceledException is
                // thrown out of the callback.
                if(AppHost.Shell.ProcessRelatedSongFiles)
                {
                    if (!SongFileLinker.RenameOrMove(song.GetSongFile(), newSongFile, SongSaver.RelatedExtensions))
                        throw new OperationCanceledException();
                }
                else
                {
                    File.Move(song.GetSongFile(), newSongFile);
                }

                // Until the callback below runs, song.GetSongFile() still returns the old path, so
                // the disk move and the document store rename must happen first.
                HostController.GetInstance().GetDocumentStore().RenameItem(song.GetSongFile(), newSongFile);

                // Rename in set list
                SetList.InsertSongWithCallback(song, () => song.SetSongFile(newSongFile));
                // Clears the history after the rename, so no earlier edit can be undone.
                SetList.GetHistory().Reset();

                // A set list that has a file is then reopened from that file.
                if (!string.IsNullOrEmpty(SetList.GetFilePath()))
                {
                    SetList.OpenFile(SetList.GetFilePath(), true);
                }
            });

            dlg.DoModal();
        }

        TitledSetting theBreak = entity as TitledSetting;
        if (theBreak != null)
        {
            // The callback does nothing. The title is applied only after the dialog returns true.
            var dlg = new TextPromptDialog(Localizer.Localize(Strings.EditorInstance_RenameBreak_PromptTitle), theBreak.Title, delegate(string newName) { });

            if(dlg.DoModal())
            {
                SetList.InsertSongWithCallback(theBreak, () => theBreak.Title = dlg.GetEnteredText());
            }
        }
    }

    /// <summary>
    /// Load is offered only for a single selected song.
    /// </summary>
    [CommandState("control.loadSelectedSong")]
    CommandState Editor_LoadSelectedSongState()
    {
        int index = GetSingleSelectedIndex();
        if (index < 0)
            return CommandState.Hide;

        ColoredItemBase sle = SetList.GetSongs()[index];
        if (sle is SongEntry)
            return CommandState.Enabled;
        else
            return CommandState.Hide;
    }

    [Command("control.loadSelectedSong")]
    void Editor_LoadSelectedSong()
    {
        int index = GetSingleSelectedIndex();
        if (index < 0)
            return;

        var se = SetList.GetSongs()[index];
        var song = se as SongEntry;
        if (song != null)
        {
            // Forces a load of the song and tags the request with the editor's source label.
            SetList.RequestSetCurrent(ItemActionKind.ForceLoad, song, false, Constants.SourceLabel_Editor);
        }
    }

    [CommandText("edit.incrementFine")]
    string Editor_IncrementFineText()
    {
        return Localizer.Localize(Strings.EditorInstance_IncrementFine);
    }

    [CommandText("edit.decrementFine")]
    string Editor_DecrementFineText()
    {
        return Localizer.Localize(Strings.EditorInstance_DecementFine);
    }

    /// <summary>
    /// Four commands share one handler and tell themselves apart by the command id. Fine steps are
    /// 1 and coarse steps are 128, and an unrecognised id leaves the adjustment at 0.
    /// </summary>
    [Command("edit.incrementFine")]
    [Command("edit.decrementFine")]
    [Command("edit.decrementCoarse")]
    [Command("edit.incrementCoarse")]
    void Editor_IncrementDecrementFineCoarse(string cmdTag)
    {
        int adjustment = 0;
        switch (cmdTag)
        {
            case Constants.CMD_INCREMENT_FINE: adjustment=1; break;
            case Constants.CMD_DECREMENT_FINE: adjustment=-1; break;
            case Constants.CMD_INCREMENT_COARSE: adjustment=128; break;
            case Constants.CMD_DECREMENT_COARSE: adjustment=-128; break;
        }
        // Only selected songs are adjusted, and breaks are skipped.
        var songs = GetSelectedEntities().OfType<SongEntry>().ToList();
        if (songs.Count == 0)
            return;

        SetList.GetHistory().BeginBatch(songs.Count == 1 ? Localizer.Localize(Strings.EditorInstance_Undo_IncrementSingleSetListEntityProgramNumber) : Localizer.Localize(Strings.EditorInstance_Undo_IncrementMultipleSetListEntityProgramNumber));
        foreach (SongEntry song in songs)
        {
            // Each new number is clamped by AddClamped and set through InsertItem, so all changes
            // share one undo step.
            SetList.InsertItem(song, ProgramNumberConverter.AddClamped(song.GetBankedProgramNumber(), adjustment));
        }
        SetList.GetHistory().EndBatch();
    }

    [Command("edit.sortByName")]
    void Editor_SortByName()
    {
        if (SetList == null)
            return;

        // Sorts using the valid selected indices and a name comparer that places breaks before
        // songs.
        SetList.SortSongs(GetSelectedIndicies(), new NameComparer());
    }

    [Command("edit.sortByProgramNumber")]
    void Editor_SortByProgramNumber()
    {
        if (SetList == null)
            return;

        SetList.SortSongs(GetSelectedIndicies(), new ProgramNumberComparer());
    }

    
    /// <summary>
    /// Renumbers songs in sequence from a start value chosen in a dialog, which is seeded with the
    /// first selected song's number.
    /// </summary>
    [Command("edit.reassignProgramNumbers")]
    void Editor_ReassignProgramNumbers()
    {
        var selectedSongs = GetSelectedEntities().OfType<SongEntry>().ToList();
        if (selectedSongs.Count < 1)
            return;

        var dlg = new ModeChoiceDialog(selectedSongs.Count > 1, selectedSongs[0].GetBankedProgramNumber());
        if (!dlg.DoModal())
            return;

        // The first choice widens the run from the selected songs to every song in the set list.
        if (dlg.IsFirstChoiceSelected())
        {
            selectedSongs = SetList.GetPlaylistItems().ToList();
        }

        int programNumber = dlg.GetSelectedValue();

        SetList.GetHistory().BeginBatch(Localizer.Localize(Strings.EditorInstance_Undo_ReassignProgramNumbers));
        foreach (var song in selectedSongs)
        {
            SetList.InsertItem(song, programNumber);
            // The next number is the song's number read back plus one, clamped; with a start of 5
            // and three songs, they get 5, 6 and 7.
            programNumber = ProgramNumberConverter.AddClamped(song.GetBankedProgramNumber(), 1);
        }
        SetList.GetHistory().EndBatch();
    }


    #endregion

    [Command("file.addCurrentSongToSetList")]
    public void AddCurrentSongToSetList()
    {
        // Every add command calls the host's lock check before doing anything else.
        _host.CheckSetListLock();

        SongProject song = HostController.GetInstance().GetCurrentSong();
        if (song == null)
            return;

        // A song that has never been saved has no path to list, so the user is told and nothing is
        // added.
        if (string.IsNullOrEmpty(song.GetFilePath()))
        {
            MessageBox.Information(Strings.AddCurrentToSetList_Error_NotSaved);
            return;
        }

        AddSongFiles(new List<string> { song.GetFilePath() });
    }

    [Command("file.addSongsToSetList")]
    public void AddSongsToSetList()
    {
        _host.CheckSetListLock();

        // Only switches to the songs page and opens the source files dialog. Nothing is added
        // here.
        AppHost.Shell.GetMainWindow().ExecuteCommand(Constants.CMD_SHOW_SONGS_PAGE, null);
        SourceFilesDialog.OpenInstance();
    }

    [Command("file.addSongsToSetListBrowse")]
    public void AddSongsFromBrowser()
    {
        _host.CheckSetListLock();

        var dlg = new FileDialog();
        dlg.Directory = HostController.GetInstance().MediaFilesFolder;
        dlg.LoadFileTypes = new string[] { Localizer.Localize(Strings.FileType_Track), Strings.FileType_All };
        dlg.MultiSelect = true;
        // Several files can be picked, but AddSongFiles refuses the whole batch if any of them
        // lacks the song extension.
        if (!dlg.PromptOpen())
            return;

        AddSongFiles(dlg.FileNames.ToList());
    }

    /// <summary>
    /// The type parameter receives the command id that was invoked.
    /// </summary>
    [Command("file.addBreakToEndOfSetList")]
    [Command("file.addBreakToSetList")]
    public void AddBreak(string type)
    {
        _host.CheckSetListLock();

        var dlg = new TextPromptDialog(Localizer.Localize(Strings.EditorInstance_RenameBreak_PromptTitle), string.Empty, delegate(string newName) { });
        if (!dlg.DoModal())
            return;

        // The end-of-list command targets the item count. Otherwise the break goes at the first
        // selected index, or -1 when nothing is selected.
        int targetIndex = -1;
        if(type == Constants.CMD_ADD_BREAK_TO_END_OF_SETLIST)
        {
            targetIndex = SetList.GetSongs().Count;
        }
        else if (_host.GetSelectedIndicies().Count() > 0)
        {
            targetIndex = _host.GetSelectedIndicies().First();
        }

        TitledSetting theBreak = new TitledSetting();
        theBreak.Title = dlg.GetEnteredText();
        SetList.InsertSong(targetIndex, theBreak);
    }

    [Command("file.newSetList")]
    void Command_NewSetList()
    {
        // A new set list is created only after pending songs and the current set list are settled
        // or the user agrees to discard them.
        if (!ConfirmSetListSave())
            return;

        HostController.GetInstance().NewSetList();
    }


    [CommandText("file.saveSetList")]
    public string SaveSetListText()
    {
        return Localizer.Localize(Strings.EditorInstance_Menu_SaveSetList);
    }

    [CommandText("file.saveSetListAs")]
    public string SaveSetListAsText()
    {
        return Localizer.Localize(Strings.EditorInstance_Menu_SaveSetListAs);
    }

    [CommandText("file.saveSetListCopyAs")]
    public string SaveSetListCopyAsText()
    {
        return Localizer.Localize(Strings.EditorInstance_Menu_SaveSetListCopyAs);
    }

    /// <summary>
    /// These save commands ignore the returned success flag.
    /// </summary>
    [Command("file.saveSetList")]
    public void SaveSetListCommand()
    {
        SaveSetList();
    }

    [Command("file.saveSetListAs")]
    public void SaveSetListAsCommand()
    {
        SaveSetListAs(false);
    }

    [Command("file.saveSetListCopyAs")]
    public void SaveSetListCopyAsCommand()
    {
        SaveSetListAs(true);
    }

    /// <summary>
    /// Both tools need at least one item and a saved path, because their output is written beside
    /// the set list file.
    /// </summary>
    [CommandState("tools.printableSetList")]
    [CommandState("tools.verifySetList")]
    CommandState Command_PrintableSetListState()
    {
        if (SetList == null)
            return CommandState.Hide;

        if (SetList.GetSongs().Count == 0)
            return CommandState.Hide;

        if (string.IsNullOrEmpty(SetList.GetFilePath()))
            return CommandState.Hide;

        return CommandState.Active;
    }

    [Command("tools.verifySetList")]
    void Command_VerifySetList()
    {
        try
        {
            var helper = new RackExporter();
            helper.Export(SetList);
            // When the exporter reports no errors the user gets a yes/no prompt, and No stops
            // before the log is written.
            if(!helper.HasErrors())
            {
                if (!MessageBox.PromptYesNo(Strings.VerifySetList_ConfirmInvalid))
                    return;
            }

            // The log goes next to the set list file under the verify extension and is then
            // opened. Any exception is shown as an error message.
            string file = Path.ChangeExtension(SetList.GetFilePath(), Constants.VERIFY_SETLIST_EXPORT_EXTENSION);
            using (var wr = new StreamWriter(file))
            {
                helper.GetLog().WriteTo(wr);
            }

            Platform.OpenFile(file);
        }
        catch (Exception err)
        {
            MessageBox.Error(err.Message);
        }
    }

    [Command("tools.printableSetList")]
    void Command_PrintableSetList()
    {
        try
        {
            string templatePath = HostController.GetInstance().FindResourceFile(Constants.DEFAULT_SETLIST_TEMPLATE_FOLDER);
            // A missing template is raised as an exception so that the catch below reports it like
            // any other failure.
            if (templatePath == null)
                throw new InvalidOperationException(Strings.VerifySetList_NoTemplate);

            // The template is rendered against a shim over the set list, and the output is saved
            // beside the set list file and opened.
            var shim = new Cantabile.ReportingShims.SetListShim(SetList);
            var template = TokenParser.ParseFile(templatePath);
            var helper = new ContextStack(template, shim);

            string file = Path.ChangeExtension(SetList.GetFilePath(), Constants.PRINTABLESETLIST_EXPORT_EXTENSION);
            using (var wr = new StreamWriter(file))
            {
                helper.Render(wr);
            }

            Platform.OpenFile(file);
        }
        catch (Exception err)
        {
            MessageBox.Error(err.Message);
        }
    }

    [Command("file.importSongsFromSetList")]
    void Command_ImportSongsFromSetList()
    {
        _host.CheckSetListLock();

        var dlg = new FileDialog();
        dlg.Title = Strings.ImportSongsFromSetList_Prompt;
        dlg.LoadFileTypes = new string[] { Localizer.Localize(Strings.FileType_SetList), Strings.FileType_All };
        if (!dlg.PromptOpen())
            return;

        try
        {
            // The chosen file is loaded into a separate model, so the open set list changes only
            // through the inserts below.
            var helper = new SetListModel();
            helper.ResetFromFile(dlg.FileName);

            var importer = new DevicePickerDialog(helper);
            if (!importer.DoModal())
                return;

            bool undoStarted = false;
            foreach (var e in importer.GetSelectedItems())
            {
                if (!undoStarted)
                {
                    SetList.GetHistory().BeginBatch(Localizer.Localize(Strings.EditorInstance_Undo_PasteSettings));
                    undoStarted = true;
                }

                // Each picked item is deep-cloned, so the appended entry shares no object with the
                // temporary model.
                var entity = Serializer.DeepClone<ColoredItemBase>(e);
                
                // Unless the include option is checked, imported songs get fresh program numbers
                // after the existing ones.
                if (!importer.GetIncludeChecked())
                {
                    var song = entity as SongEntry;
                    if (song != null)
                    {
                        song.SetBankedProgramNumber(ProgramNumberConverter.GetNextProgramNumber(SetList.GetPlaylistItems().Select(x => x.GetBankedProgramNumber())));
                    }
                }

                SetList.InsertSong(SetList.GetSongs().Count, entity);
            }

            if(undoStarted)
                SetList.GetHistory().EndBatch();

            // Re-marks the loaded song as current after the import.
            SetList.SetCurrentByName(HostController.GetInstance().GetCurrentSong().GetFilePath());
        }
        catch (Exception x)
        {
            MessageBox.Error(x.Message);
        }
    }

    [Command("tools.preloadSetList")]
    void Command_PreloadSetList()
    {
        if (SetList == null)
            return;

        // Turning preloading off first requires modified songs to be saved or committed.
        // Cancelling leaves preloading on.
        if (SetList.IsPreloading())
        {
            if (!EnsureSongsSaved())
                return;
        }

        SetList.SetPreload(!SetList.IsPreloading());

        // The host reloads the song after each toggle.
        _host.ReloadSong();
    }

    [CommandState("tools.preloadSetList")]
    CommandState Command_PreloadSetListState()
    {
        if (SetList == null)
            return CommandState.Hide;

        // Shows as checked while preloading is on.
        if (SetList.IsPreloading())
            return CommandState.Checked;

        return CommandState.Active;
    }

    bool IsValidEntityIndex(int i)
    {
        return i >= 0 && i < SetList.GetSongs().Count;
    }

    private sealed class NameComparer : IComparer<ColoredItemBase>
    {
        /// <summary>
        /// Songs compare by name and breaks by title, both case-insensitive. In a mixed pair the
        /// break sorts first: Compare(song, break) gives 1 and Compare(break, song) gives -1.
        /// </summary>
        public int Compare(ColoredItemBase a, ColoredItemBase b)
        {
            // Both songs
            var songA = a as SongEntry;
            var songB = b as SongEntry;
            if (songA != null && songB != null)
            {
                return string.Compare(songA.GetSongName(), songB.GetSongName(), true);
            }

            // Both breaks
            var breakA = a as TitledSetting;
            var breakB = b as TitledSetting;
            if (breakA != null && breakB != null)
            {
                return string.Compare(breakA.Title, breakB.Title, true);
            }

            // Any left-hand item that is not a break ranks after the other item.
            if (breakA == null)
                return 1;

            return -1;
        }
    }

    private sealed class ProgramNumberComparer : IComparer<ColoredItemBase>
    {
        /// <summary>
        /// Songs compare by program number, so 3 against 7 gives -4. Breaks compare by title and,
        /// as in NameComparer, sort before songs.
        /// </summary>
        public int Compare(ColoredItemBase a, ColoredItemBase b)
        {
            // Both songs
            var songA = a as SongEntry;
            var songB = b as SongEntry;
            if (songA != null && songB != null)
            {
                return songA.GetBankedProgramNumber() - songB.GetBankedProgramNumber();
            }

            // Both breaks
            var breakA = a as TitledSetting;
            var breakB = b as TitledSetting;
            if (breakA != null && breakB != null)
            {
                return string.Compare(breakA.Title, breakB.Title, true);
            }

            if (breakA == null)
                return 1;

            return -1;
        }
    }
}
