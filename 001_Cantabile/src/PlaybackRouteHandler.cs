/*
 * Route handler that exposes the host's current set list. While it is active, it listens to the
 * host for set-list switches and edits, and to the set list for song, state and preload changes,
 * and posts each change as a message with a serialized payload. OnBeforeInvoke subscribes and
 * OnFinished unsubscribes, so the two must be paired. Methods marked with SerializedName read the
 * set list or current song, or ask the set list to load a song by index, program number, first,
 * last or offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class PlaybackRouteHandler : RouteHandler
{
    private SetListModel setList;

    public override void OnBeforeInvoke()
    {
        HostController.GetInstance().AddSetListSwitchedHandler(OnSetListSwitched);
        HostController.GetInstance().AddSetListModifiedHandler(OnSetListModified);
        // Host handlers are added before attaching, so a later switch re-attaches through
        // OnSetListSwitched.
        AttachSetList(HostController.GetInstance().GetCurrentSetList());
        base.OnBeforeInvoke();
    }

    public override void OnFinished()
    {
        DetachSetList();
        HostController.GetInstance().RemoveSetListSwitchedHandler(OnSetListSwitched);
        HostController.GetInstance().RemoveSetListModifiedHandler(OnSetListModified);
        base.OnFinished();
    }

    private void AttachSetList(SetListModel newSetList)
    {
        // Detaching first means repeated attaches never leave handlers on an earlier set list or
        // subscribe the same list twice.
        DetachSetList();
        setList = newSetList;
        if (setList != null)
        {
            setList.AddSongAddedHandler(OnSongAdded);
            setList.AddSongRemovedHandler(OnSongRemoved);
            setList.AddSongMovedHandler(OnSongMoved);
            setList.AddSongUpdatedHandler(OnSongUpdated);
            setList.AddContentsChangedHandler(OnContentsChanged);
            setList.AddCurrentSongChangedHandler(OnCurrentSongChanged);
            setList.AddStateChangedHandler(OnStateChanged);
            setList.AddPreloadChangedHandler(OnPreloadChanged);
        }
    }

    private void DetachSetList()
    {
        if (setList != null)
        {
            setList.RemoveSongAddedHandler(OnSongAdded);
            setList.RemoveSongRemovedHandler(OnSongRemoved);
            setList.RemoveSongMovedHandler(OnSongMoved);
            setList.RemoveSongUpdatedHandler(OnSongUpdated);
            setList.RemoveContentsChangedHandler(OnContentsChanged);
            setList.RemoveCurrentSongChangedHandler(OnCurrentSongChanged);
            setList.RemoveStateChangedHandler(OnStateChanged);
            setList.RemovePreloadChangedHandler(OnPreloadChanged);
        }
        setList = null;
    }

    private void OnSetListSwitched(SetListModel switchedSetList)
    {
        DetachSetList();
        AttachSetList(HostController.GetInstance().GetCurrentSetList());
        // The switched argument is not used. The host's current set list is read again and sent in
        // full, or null when there is none.
        PostMessage(StringTable2.cca(-1952125229), SerializeSetList(setList));
    }

    private void OnSetListModified()
    {
        // Sends a null name when no set list is attached.
        PostMessage(StringTable2.cca(-1952125186), new SingleValueKey<string>(setList == null ? null : setList.GetDisplayNameOrDefault()));
    }

    private void OnSongAdded(int index, ColoredItemBase item)
    {
        PostMessage(StringTable2.cca(-1952125208), new ChangedEventArgs<int, object>(index, SerializeItem(item)));
    }

    private void OnSongRemoved(int index, ColoredItemBase item)
    {
        PostMessage(StringTable2.cca(-1952125288), new WrappedValue<int>(index));
    }

    private void OnSongMoved(int from, int to)
    {
        PostMessage(StringTable2.cca(-1952125302), new MovedEventArgs<int, int>(from, to));
    }

    private void OnSongUpdated(int index, ColoredItemBase item)
    {
        PostMessage(StringTable2.cca(-1952125254), new ChangedEventArgs<int, object>(index, SerializeItem(item)));
    }

    private void OnContentsChanged()
    {
        // The payload pairs the current song's position in the list with the serialized songs.
        // Select is lazy, so items are serialized when the payload is enumerated, not at this
        // call.
        PostMessage(StringTable2.cca(-1952125276), new KeyedItems<int, IEnumerable<object>>(
            setList.GetSongs().IndexOf(setList.GetCurrent()),
            setList.GetSongs().Select(item => SerializeItem(item))));
    }

    private void OnCurrentSongChanged(int index, ColoredItemBase item)
    {
        // The handler's index and item arguments are ignored; the position is recomputed from the
        // set list's current entry.
        PostMessage(StringTable2.cca(-1952125098), new ValueHolder2<int>(setList.GetSongs().IndexOf(setList.GetCurrent())));
    }

    private void OnStateChanged()
    {
        // Reports states of the host's current song, not of a set-list entry, and posts nothing
        // when no song is loaded. For example, the third of five states gives (2, 5).
        SongProject song = HostController.GetInstance().GetCurrentSong();
        if (song == null)
            return;

        PostMessage(StringTable2.cca(-1952125063), new Pair5<int, int>(song.GetStates().IndexOf(song.GetCurrentState()), song.GetStates().Count));
    }

    private void OnPreloadChanged()
    {
        PostMessage(StringTable2.cca(-1952125081), new PreloadWrapper<bool>(setList.IsPreloading()));
    }

    private object SerializeItem(ColoredItemBase item)
    {
        // A song becomes a kind tag, its name, its color as an int and its banked program number.
        // A titled setting becomes a kind tag and its title. Any other item type serializes to
        // null.
        object obj = item;

        var song = obj as SongEntry;
        if (song != null)
            return new Quadruple<string, string, int, int>(StringTable2.cca(-1952125172), song.GetSongName(), (int)song.GetColor(), song.GetBankedProgramNumber());

        var setting = obj as TitledSetting;
        if (setting != null)
            return new KindNamePair<string, string>(StringTable2.cca(-1952125183), setting.Title);

        return null;
    }

    private object SerializeSetList(SetListModel list)
    {
        if (list == null)
            return null;

        return new Quadruple2<string, bool, int, IEnumerable<object>>(
            list.GetDisplayNameOrDefault(),
            list.IsPreloading(),
            list.GetSongs().IndexOf(list.GetCurrent()),
            list.GetSongs().Select(item => SerializeItem(item)));
    }

    [SettingsException]
    [SerializedName("/")]
    private object GetSetList()
    {
        return SerializeSetList(HostController.GetInstance().GetCurrentSetList());
    }

    [PlaceholderItem]
    [SerializedName("/loadSongByIndex")]
    private void LoadSongByIndex(int index, bool delayed = false)
    {
        SetListModel list = HostController.GetInstance().GetCurrentSetList();
        // With no set list, the request does nothing and reports no error; the other load methods
        // do the same.
        if (list == null)
            return;

        // For example, index 5 in a four-song list fails with a 400 error carrying both 5 and 4.
        if (index < 0 || index >= list.GetSongs().Count)
            throw new HttpStatusException(400, string.Format(StringTable2.cca(-1952125131), index, list.GetSongs().Count));

        // A valid index that holds a non-song entry is ignored without an error.
        var song = list.GetSongs()[index] as SongEntry;
        if (song != null)
            list.RequestSetCurrent(ItemActionKind.Remote, song, delayed, StringTable2.cca(-1952057536));
    }

    [PlaceholderItem]
    [SerializedName("/loadSongByProgram")]
    private void LoadSongByProgram(int pr, bool delayed = false)
    {
        SetListModel list = HostController.GetInstance().GetCurrentSetList();
        if (list == null)
            return;

        SongEntry song = list.FindItemByNumber(pr);
        // A program number that matches no song fails with a 400 error.
        if (song == null)
            throw new HttpStatusException(400, string.Format(StringTable2.cca(-1952124934), pr));

        list.RequestSetCurrent(ItemActionKind.Remote, song, delayed, StringTable2.cca(-1952057536));
    }

    [SerializedName("/loadFirstSong")]
    [PlaceholderItem]
    private void LoadFirstSong(bool delayed = false)
    {
        SetListModel list = HostController.GetInstance().GetCurrentSetList();
        if (list == null)
            return;

        list.SelectFirst(ItemActionKind.Remote, delayed);
    }

    [SerializedName("/loadLastSong")]
    [PlaceholderItem]
    private void LoadLastSong(bool delayed = false)
    {
        SetListModel list = HostController.GetInstance().GetCurrentSetList();
        if (list == null)
            return;

        list.SelectLast(ItemActionKind.Remote, delayed);
    }

    [PlaceholderItem]
    [SerializedName("/loadNextSong")]
    private void LoadNextSong(int direction = 1, bool delayed = false, bool wrap = false)
    {
        SetListModel list = HostController.GetInstance().GetCurrentSetList();
        if (list == null)
            return;

        // direction, delayed and wrap are passed through unchanged; direction defaults to 1.
        list.SelectOffset(ItemActionKind.Remote, direction, delayed, wrap, StringTable2.cca(-1952057536));
    }

    [SettingsException]
    [SerializedName("/currentSong")]
    private object GetCurrentSong()
    {
        SetListModel list = HostController.GetInstance().GetCurrentSetList();
        // With no set list or no current song, the result is index -1 and a null item, in a
        // different wrapper type from the normal result.
        if (list == null || list.GetCurrent() == null)
            return new Pair3<int, object>(-1, null);

        return new ChangedEventArgs<int, object>(list.GetSongs().IndexOf(list.GetCurrent()), SerializeItem(list.GetCurrent()));
    }
}
