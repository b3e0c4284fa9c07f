/*
 * Keeps an ordered list of set-list items, where TitledSetting items start groups and SongEntry
 * items form a songs-only playlist that list hooks keep rebuilt as the list changes. Edits such as
 * insert, remove, move, recolor and sort are sent to the history stack as commands, and a change
 * of its top marks the model busy. Song switches go from RequestSetCurrent through the host's file
 * request to TrySetCurrent, where CanSetCurrent may veto them. JSON loading is bracketed by
 * _isLoading so per-insert work is deferred to OnJsonLoaded, and preload applies each item's
 * config under the audio engine lock.
 */
using PetaJson;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

public sealed class SetListModel : IJsonLoading, IJsonLoaded
{
    string _loadingPath;

    [Configurable("Preload")]
    bool _preload;

    bool _busy;

    event Action BusyChanged;
    event Action PreloadChanged;
    event Action<int, ColoredItemBase> SongAdded;
    event Action<int, ColoredItemBase> SongRemoved;
    event Action<int, int> SongMoved;
    event Action<int, ColoredItemBase> SongUpdated;
    event Action ContentsChanged;              // Event when the song list is refreshed
    /// <summary>
    /// TrySetCurrent calls this without a null check, so it must be assigned before any song
    /// switch; returning false keeps the previous song current.
    /// </summary>
    public Func<ItemActionKind, SongEntry, string, bool> CanSetCurrent;   // Setlist will ask for permission when switching song
    event Action<int, ColoredItemBase> CurrentSongChanged;
    event Action StateChanged;

    // Members
    bool _settingCurrent;
    string _filePath;
    SongEntry _current;
    /// <summary>
    /// Song requested through RequestSetCurrent whose switch has not run yet; GetActiveItem prefers
    /// it over _current, and SelectRelative drops set-list steps while it is set.
    /// </summary>
    SongEntry _pendingSong;
    /// <summary>
    /// True from OnJsonLoading until OnJsonLoaded, during which inserts skip the playlist rebuild
    /// and preload config.
    /// </summary>
    bool _isLoading;

    [Configurable("songs", IsRequired = true)]
    ObservableList2<ColoredItemBase> _songs = new ObservableList2<ColoredItemBase>();

    /// <summary>
    /// Only the SongEntry items of _songs, in list order; it is replaced by a new list rather than
    /// changed in place.
    /// </summary>
    List<SongEntry> _playlistItems = new List<SongEntry>();
    List<Action> _pendingCallbacks = new List<Action>();
    ScreenStack<SetListModel> _history = new ScreenStack<SetListModel>();

    public SetListModel()
    {
        // These hooks keep _playlistItems and the listeners in step with every insert, remove,
        // move and refresh of _songs.
        _songs.AfterInsert = OnSongInserted;
        _songs.BeforeRemove = OnSongRemoving;
        _songs.AfterRemove = OnSongRemoved;
        _songs.Moved = OnSongMoved;
        _songs.Refreshed += () =>
        {
            UpdatePlaylistItems();
            ContentsChanged?.Invoke();
        };
        _history.AddTopChanged(OnHistoryTopChanged);
    }


    internal string GetLoadingPath()
    {
        return _loadingPath;
    }


    public void BeginPreload()
    {
        if (!AppInfo.HasEdition(FeatureFlag.Preload))
            return;

        // The audio engine lock is held while every item's config is applied and the chains load.
        using (HostController.GetInstance().GetAudioEngine().Lock())
        {
            try
            {
                var loader = new RackTreeLoader(HostController.GetInstance());
                try
                {
                    EnumerableExtensions2.ForEach(_songs, x => x.ApplyConfig(loader));
                }
                catch (Exception ex)
                {
                    // If applying config fails part way, every item gets OnLoaded before the
                    // exception is rethrown to the outer handler below, which then calls OnCreated
                    // on every item and turns preload off.
                    EnumerableExtensions2.ForEach(_songs, x => x.OnLoaded());
                    throw ex;
                }
                loader.LoadChains();
            }
            catch (OperationCanceledException)
            {
                // Cancellation turns preload off without reporting an error, while any other
                // failure is reported through the host with its message.
                EnumerableExtensions2.ForEach(_songs, x => x.OnCreated());
                _preload = false;
            }
            catch (Exception ex)
            {
                EnumerableExtensions2.ForEach(_songs, x => x.OnCreated());
                HostController.GetInstance().ErrorReported(string.Format(StringTable2.GetString(-1952181782), ex.Message));
                _preload = false;
            }
        }
    }


    public void EndPreload()
    {
        if (!AppInfo.HasEdition(FeatureFlag.Preload))
            return;

        using (HostController.GetInstance().GetAudioEngine().Lock())
        {
            EnumerableExtensions2.ForEach(_songs, x => x.OnLoaded());
        }
    }


    public bool IsPreloading()
    {
        return _preload;
    }


    public void SetPreload(bool preload)
    {
        if (_preload == preload)
            return;

        // Any actual change marks the model busy before preloading or unloading; an unchanged
        // value returns early with no events.
        _preload = preload;
        SetBusy(true);

        if (_preload)
            BeginPreload();
        else
            EndPreload();

        PreloadChanged?.Invoke();
    }


    public void OpenFile(string filename, bool clearBusy)
    {
        // The load fills this instance, so the JSON hooks below run during it; busy is cleared
        // only when clearBusy is true.
        _loadingPath = filename;
        Serializer.Load(filename, this, SerializeOptions.KeepExisting, null);
        if (clearBusy)
            SetBusy(false);
        _loadingPath = null;
        HostController.GetInstance().LogMessage(filename);
    }


    public void ResetFromFile(string filename)
    {
        _loadingPath = filename;
        Serializer.Reload(filename, this, SerializeOptions.None);
        // After the reload the history is reset and the model is marked not busy.
        _history.Reset();
        _history.Reset();
        _loadingPath = null;
        SetBusy(false);
    }


    public bool IsBusy()
    {
        return _busy;
    }


    public void SetBusy(bool busy)
    {
        if (_busy != busy)
        {
            _busy = busy;
            BusyChanged?.Invoke();
        }
    }


    public void AddBusyChangedHandler(Action handler)
    {
        BusyChanged += handler;
    }


    public void RemoveBusyChangedHandler(Action handler)
    {
        BusyChanged -= handler;
    }


    public void AddPreloadChangedHandler(Action handler)
    {
        PreloadChanged += handler;
    }


    public void RemovePreloadChangedHandler(Action handler)
    {
        PreloadChanged -= handler;
    }


    public void AddSongAddedHandler(Action<int, ColoredItemBase> handler)
    {
        SongAdded += handler;
    }


    public void RemoveSongAddedHandler(Action<int, ColoredItemBase> handler)
    {
        SongAdded -= handler;
    }


    public void AddSongRemovedHandler(Action<int, ColoredItemBase> handler)
    {
        SongRemoved += handler;
    }


    public void RemoveSongRemovedHandler(Action<int, ColoredItemBase> handler)
    {
        SongRemoved -= handler;
    }


    public void AddSongMovedHandler(Action<int, int> handler)
    {
        SongMoved += handler;
    }


    public void RemoveSongMovedHandler(Action<int, int> handler)
    {
        SongMoved -= handler;
    }


    public void AddSongUpdatedHandler(Action<int, ColoredItemBase> handler)
    {
        SongUpdated += handler;
    }


    public void RemoveSongUpdatedHandler(Action<int, ColoredItemBase> handler)
    {
        SongUpdated -= handler;
    }


    public void AddContentsChangedHandler(Action handler)
    {
        ContentsChanged += handler;
    }


    public void RemoveContentsChangedHandler(Action handler)
    {
        ContentsChanged -= handler;
    }


    public void AddCurrentSongChangedHandler(Action<int, ColoredItemBase> handler)
    {
        CurrentSongChanged += handler;
    }


    public void RemoveCurrentSongChangedHandler(Action<int, ColoredItemBase> handler)
    {
        CurrentSongChanged -= handler;
    }


    public void AddStateChangedHandler(Action handler)
    {
        StateChanged += handler;
    }


    public void RemoveStateChangedHandler(Action handler)
    {
        StateChanged -= handler;
    }


    internal void RaiseStateChanged()
    {
        StateChanged?.Invoke();
    }


    void UpdatePlaylistItems()
    {
        _playlistItems = _songs.OfType<SongEntry>().ToList();
    }


    void OnSongInserted(int index, ColoredItemBase item)
    {
        // During a JSON load the rebuild is skipped for each insert and done once in OnJsonLoaded.
        if (!_isLoading)
            UpdatePlaylistItems();

        item.SetOwner(this);

        SongAdded?.Invoke(index, item);

        // Outside loading, an item inserted while preload is on has its config applied at once,
        // with no loader.
        if (!_isLoading && _preload)
            item.ApplyConfig(null);

        if (HostController.GetInstance().GetCurrentSetList() == this)
            HostController.GetInstance().GetAudioEngine().GetVariables().Notify(StringTable2.GetString(-1952064884));
    }


    void OnSongRemoving(int index, ColoredItemBase item)
    {
    }


    void OnSongRemoved(int index, ColoredItemBase item)
    {
        UpdatePlaylistItems();

        SongRemoved?.Invoke(index, item);

        // Removing the current item re-selects by the host's current song file path, which leaves
        // _current null if no remaining item matches.
        if (_current == item)
            SetCurrentByName(HostController.GetInstance().GetCurrentSong().GetFilePath());

        item.OnLoaded();
        item.SetOwner(null);

        if (HostController.GetInstance().GetCurrentSetList() == this)
            HostController.GetInstance().GetAudioEngine().GetVariables().Notify(StringTable2.GetString(-1952064884));
    }


    void OnSongMoved(int fromIndex, int toIndex)
    {
        UpdatePlaylistItems();

        SongMoved?.Invoke(fromIndex, toIndex);

        if (HostController.GetInstance().GetCurrentSetList() == this)
            HostController.GetInstance().GetAudioEngine().GetVariables().Notify(StringTable2.GetString(-1952064867));
    }


    public void SetCurrentByName(string name)
    {
        // Ignored while TrySetCurrent is asking CanSetCurrent, so a handler reacting to the switch
        // cannot overwrite the tentative _current.
        if (_settingCurrent)
            return;

        // Names compare exactly against each item's song file; no match gives null, which clears
        // the current song.
        var song = _playlistItems.FirstOrDefault(x => x.GetSongFile() == name);
        // CurrentSongChanged fires only on a real change, with the old song and its old index in
        // _songs.
        if (song != _current)
        {
            var oldSong = _current;
            int oldIndex = _songs.IndexOf(_current);
            _current = song;
            OnCurrentChanged(oldIndex, oldSong);
        }
    }


    internal void OnSongUpdated(ItemActionKind kind, ColoredItemBase item)
    {
        // Unlike RaiseSongUpdated, this path also marks the model busy.
        SetBusy(true);
        SongUpdated?.Invoke(_songs.IndexOf(item), item);
    }


    internal void RaiseSongUpdated(ColoredItemBase item)
    {
        SongUpdated?.Invoke(_songs.IndexOf(item), item);
    }


    public string GetFilePath()
    {
        return _filePath;
    }


    public void SetFilePath(string filePath)
    {
        _filePath = filePath;
    }


    public string GetDisplayName()
    {
        // Unlike GetDisplayNameOrDefault, this returns an unlocalized name and treats only null,
        // not an empty path, as new.
        if (GetFilePath() == null)
            return "New Set List";

        return Path.GetFileNameWithoutExtension(GetFilePath());
    }


    public ObservableList2<ColoredItemBase> GetSongs()
    {
        return _songs;
    }


    public ReadOnlyCollection<SongEntry> GetPlaylistItems()
    {
        // The view wraps the current list instance, and UpdatePlaylistItems replaces that
        // instance, so a view kept across edits keeps showing the old items.
        return _playlistItems.AsReadOnly();
    }


    // Switch to a specified song
    public void TrySetCurrent(ItemActionKind kind, SongEntry song, string undoName)
    {
        // Ignore if nop
        if (song == null)
            return;

        // Check it's one of ours
        if (song.GetOwner() != this)
            return;

        HostController.GetInstance().GetCurrentSong();

        // The new song is made current before asking CanSetCurrent, so the callback sees it; a
        // veto restores the old song and raises no event.
        var oldSong = _current;
        _current = song;

        _settingCurrent = true;
        if (!CanSetCurrent(kind, song, undoName))
        {
            _current = oldSong;
            _settingCurrent = false;
            return;
        }
        _settingCurrent = false;

        // Listeners get the previous song and its index, not the new one, which they read through
        // GetCurrent.
        OnCurrentChanged(_songs.IndexOf(oldSong), oldSong);
        HostController.GetInstance().RefreshSetListStatus();
    }


    public void RequestSetCurrent(ItemActionKind kind, SongEntry song, bool immediate, string undoName)
    {
        if (song == null)
            return;

        if (!immediate)
        {
            var callback = ParameterBinding.TakeBlockingCallback();
            if (callback != null)
                _pendingCallbacks.Add(callback);
        }

        // A non-blank program number is formatted and prefixed to the song name in the text passed
        // with the request.
        string programNumber = ProgramNumberConverter.FormatProgramNumber(song.GetBankedProgramNumber());
        if (!string.IsNullOrWhiteSpace(programNumber))
            programNumber = string.Format(StringTable2.GetString(-1952158553), programNumber);

        _pendingSong = song;

        // The switch happens in this callback: it clears the pending song, tries the switch, then
        // runs the queued callbacks whether or not the switch was allowed.
        HostController.GetInstance().RequestFile(immediate, StringTable2.GetString(-1952166200), programNumber + song.GetSongName(), () =>
        {
            _pendingSong = null;
            TrySetCurrent(kind, song, undoName);

            if (_pendingCallbacks.Count > 0)
            {
                // The queue is copied and cleared before running, so a callback that requests
                // another song adds to a fresh queue instead of the one being iterated.
                var callbacks = _pendingCallbacks.ToArray();
                _pendingCallbacks.Clear();
                for (int i = 0; i < callbacks.Length; i++)
                {
                    callbacks[i]();
                }
            }
        });

        HostController.GetInstance().RefreshSetListStatus();
    }


    public SongEntry GetCurrent()
    {
        return _current;
    }


    public SongEntry GetFirstItem()
    {
        if (GetPlaylistItems().Count > 0)
            return GetPlaylistItems()[0];
        return null;
    }


    public SongEntry GetLastItem()
    {
        if (GetPlaylistItems().Count > 0)
            return GetPlaylistItems()[GetPlaylistItems().Count - 1];
        return null;
    }


    public SongEntry GetOffsetItem(SongEntry from, int offset, bool wrap)
    {
        if (from == null)
            return GetFirstItem();

        int index = GetPlaylistItems().IndexOf(from) + offset;
        // Wrapping jumps to the opposite end rather than taking a remainder: with 5 items, index 4
        // plus 1 gives 5 and wraps to 0, and index 3 plus 4 gives 7 and also wraps to 0.
        if (wrap)
        {
            if (index < 0)
                index = GetPlaylistItems().Count - 1;
            if (index >= GetPlaylistItems().Count)
                index = 0;
        }

        // Without wrap, an index outside the list gives null; a song not in the playlist starts
        // from -1, so offset 1 reaches the first item.
        if (index >= 0 && index < GetPlaylistItems().Count)
            return GetPlaylistItems()[index];

        return null;
    }


    SongEntry GetActiveOrCurrent(bool considerPending)
    {
        if (considerPending && _pendingSong != null)
            return _pendingSong;
        return GetCurrent();
    }


    public SongEntry GetActiveItem()
    {
        return GetActiveOrCurrent(true);
    }


    public string GetActiveItemPosition()
    {
        var song = GetActiveItem();
        if (song == null)
            return StringTable2.GetString(-1952062836);

        // Position is 1-based; a song missing from the playlist gives IndexOf -1 and so shows 0.
        return (_playlistItems.IndexOf(song) + 1).ToString();
    }


    public string GetItemCountText()
    {
        if (_playlistItems.Count == 0)
            return StringTable2.GetString(-1952062836);

        return _playlistItems.Count.ToString();
    }


    public void SelectFirst(ItemActionKind kind, bool immediate)
    {
        RequestSetCurrent(kind, GetFirstItem(), immediate, StringTable2.GetString(-1952057536));
    }


    public void SelectLast(ItemActionKind kind, bool immediate)
    {
        RequestSetCurrent(kind, GetLastItem(), immediate, StringTable2.GetString(-1952057536));
    }


    public void SelectOffset(ItemActionKind kind, int offset, bool immediate, bool wrap, string undoName)
    {
        // Immediate moves step from the pending song when there is one; queued moves step from the
        // current song.
        RequestSetCurrent(kind, GetOffsetItem(GetActiveOrCurrent(immediate), offset, wrap), immediate, undoName);
    }


    public void SelectRelative(ItemActionKind kind, int offset, bool immediate)
    {
        // The current song's own state stepping takes the move first; only if it does not handle
        // the offset does the set list change song.
        var song = HostController.GetInstance().GetCurrentSong();
        if (song != null && song.MoveState(offset, immediate, false, true))
            return;

        if (_pendingSong != null)
            return;

        SelectOffset(kind, offset, immediate, HostController.GetInstance().WrapAtEndOfSetList, offset < 0 ? StringTable2.GetString(-1952158584) : StringTable2.GetString(-1952057536));
    }


    public string GetNextName()
    {
        var song = GetOffsetItem(GetActiveItem(), 1, HostController.GetInstance().WrapAtEndOfSetList);
        if (song == null)
            return string.Empty;

        return song.GetSongName();
    }


    public string GetPreviousName()
    {
        var song = GetOffsetItem(GetActiveItem(), -1, HostController.GetInstance().WrapAtEndOfSetList);
        if (song == null)
            return string.Empty;

        return song.GetSongName();
    }


    public ScreenStack<SetListModel> GetHistory()
    {
        return _history;
    }


    public void InsertSong(int index, ColoredItemBase song)
    {
        // Insert it
        if (index < 0)
            index = _songs.Count;

        _history.ShowScreen(this, new InsertItemCommand2(index, song));
    }


    public void RemoveSong(ColoredItemBase song)
    {
        RemoveSong(_songs.IndexOf(song));
    }


    public void RemoveSong(int index)
    {
        _history.ShowScreen(this, new ListAddAction(index, _songs[index]));
    }


    public void InsertSongWithCallback(ColoredItemBase song, Action callback)
    {
        var action = new IdentityRestoreAction(song, callback);
        _history.ShowScreen(this, action);
    }


    public void MoveSong(int fromIndex, int toIndex)
    {
        _history.ShowScreen(this, new SwapItemsAction(fromIndex, toIndex));
    }


    public void InsertItem(SongEntry song, int index)
    {
        _history.ShowScreen(this, new InsertItemCommand(song, index));
    }


    public void SetSongColor(ColoredItemBase song, Cantabile.BasicColor color)
    {
        _history.ShowScreen(this, new BasicColorAction(song, color));
    }


    public SongGroupList GetSongGroups()
    {
        // For [song, song, heading, song, song] the result is {-1, 3} then {2, 3}: items before
        // the first heading get a group starting at -1 so every group's first slot is a heading
        // position, and an empty list gives no groups.
        var groups = new SongGroupList();

        if (_songs.Count > 0 && !(_songs[0] is TitledSetting))
        {
            groups.Add(new SongGroup() { startIndex = -1, count = 1 });
        }

        for (int i = 0; i < _songs.Count; i++)
        {
            if (_songs[i] is TitledSetting)
            {
                groups.Add(new SongGroup() { startIndex = i, count = 1 });
            }
            else
            {
                groups[groups.Count - 1].count++;
            }
        }

        return groups;
    }


    public void SortSongs(IEnumerable<int> indices, IComparer<ColoredItemBase> comparer)
    {
        var groups = GetSongGroups();
        // Indices in the same group collapse to one entry, so each group is sorted once.
        var groupIndices = indices.Select(i => groups.FindGroupIndex(i)).Distinct();

        var songs = _songs.ToList();
        foreach (int groupIndex in groupIndices)
        {
            var group = groups[groupIndex];
            // Sorting starts one past the group's start, so headings stay in place; the leading
            // group at -1 sorts from index 0 across all its count - 1 items.
            songs.Sort(group.startIndex + 1, group.count - 1, comparer);
        }

        // The sort works on a copy and is applied as one replace command on the history stack.
        _history.ShowScreen(this, new ReplaceItemsCommand(songs));
    }


    public SongEntry FindItemByNumber(int number)
    {
        return _playlistItems.FirstOrDefault(x => x.GetBankedProgramNumber() == number);
    }


    void OnCurrentChanged(int index, ColoredItemBase song)
    {
        CurrentSongChanged?.Invoke(index, song);
    }


    #region IJsonLoading Members

    void IJsonLoading.OnJsonLoading(IJsonReader reader)
    {
        _isLoading = true;
    }

    #endregion

    #region IJsonLoaded Members

    void IJsonLoaded.OnJsonLoaded(IJsonReader reader)
    {
        // Update the playlist
        UpdatePlaylistItems();

        // IsPreloading reports false while each item's OnReset runs; the saved flag is then
        // restored, loading ends and busy is cleared.
        var _prevPreload = _preload;
        _preload = false;
        EnumerableExtensions2.ForEach(_songs, x => x.OnReset());

        _preload = _prevPreload;
        _isLoading = false;

        SetBusy(false);
    }

    #endregion


    public string GetDisplayNameOrDefault()
    {
        if (String.IsNullOrEmpty(GetFilePath()))
            return Localizer.Localize("New Set List");
        else
            return Path.GetFileNameWithoutExtension(GetFilePath());
    }


    void OnHistoryTopChanged()
    {
        // Any change of the history's top marks the set list busy; loading and ResetFromFile clear
        // it again.
        SetBusy(true);
    }


    public sealed class SongGroupList : List<SongGroup>
    {
        public int FindGroupIndex(int index)
        {
            for (int i = 0; i < Count; i++)
            {
                var group = this[i];
                // Ranges are half-open: group {2, 3} covers indices 2 to 4, and an index in no
                // group gives -1.
                if (index >= group.startIndex && index < group.startIndex + group.count)
                    return i;
            }
            return -1;
        }
    }


    /// <summary>
    /// startIndex is the heading's index, or -1 for items before the first heading; count includes
    /// that heading slot.
    /// </summary>
    public sealed class SongGroup
    {
        public int startIndex;
        public int count;
    }
}
