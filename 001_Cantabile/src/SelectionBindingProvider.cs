/*
 * Exposes the current set list's selection as bindable points: commands and values that change the
 * selected song, and values that report it. The constructor and OnSetListSwitched move six
 * per-list handlers from the old list to the new one, and every list event ends in RefreshState.
 * RefreshState recomputes the program number, song index, normalized index, set-list name and song
 * name. It caches them in fields and notifies the subscription table, with the matching
 * binding-point id, only for values that changed. SetBindingValue, GetBindingValue and
 * GetObjectValue ignore those caches and read the host's current list on each call. The two nested
 * index providers supply the choices offered for song and performance selection points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cantabile;
using GuiKit;
internal sealed partial class SelectionBindingProvider : IBindingSource, IBindingTarget, BindingSource, IValueProvider, IBindingRangeProvider, IBindable
{
    private HostController host;
    /// <summary>
    /// The name caches start null. RefreshState yields an empty string rather than null, so the
    /// first refresh always notifies ids 25 and 26.
    /// </summary>
    private string currentSongName;
    private string setListName;
    /// <summary>
    /// Both providers are created lazily and then reused by GetIndexProvider.
    /// </summary>
    private IndexOptionSource indexOptionSource;
    private ItemIndexOptionSource itemIndexOptionSource;
    /// <summary>
    /// Shared with subscribers through Notifier and fired by RefreshState with binding-point ids.
    /// </summary>
    private SubscriptionTable subscriptions = new SubscriptionTable();
    /// <summary>
    /// -2 differs from the -1 that RefreshState uses for "no selection", so the first refresh
    /// notifies ids 22 to 24 even when nothing is selected.
    /// </summary>
    private int programNumber = -2;
    private int songIndex = -2;
    private float normalizedIndex = -2f;
    /// <summary>
    /// Hooks the host-level events first, then attaches to whichever set list is current. Passing
    /// null as the old list skips the detach step.
    /// </summary>
    public SelectionBindingProvider(HostController host)
    {
        this.host = host;
        this.host.AddSetListSwitchedHandler(new Action<SetListModel>(OnSetListSwitched));
        this.host.AddSetListModifiedHandler(new Action(RefreshState));
        SubscribeListEvents(this.host.GetCurrentSetList(), null);
    }
    /// <summary>
    /// Removes from the old list the same six handler methods that are added to the new one, so a
    /// list replaced through OnSetListSwitched stops calling into this provider. Either argument
    /// may be null.
    /// </summary>
    protected void SubscribeListEvents(SetListModel newList, SetListModel oldList)
    {
        if (oldList != null)
        {
            oldList.RemoveCurrentSongChangedHandler(new Action<int, ColoredItemBase>(OnCurrentSongChanged));
            oldList.RemoveContentsChangedHandler(new Action(RefreshState));
            oldList.RemoveSongAddedHandler(new Action<int, ColoredItemBase>(OnSongChanged));
            oldList.RemoveSongRemovedHandler(new Action<int, ColoredItemBase>(OnSongChanged));
            oldList.RemoveSongUpdatedHandler(new Action<int, ColoredItemBase>(OnSongChanged));
            oldList.RemoveSongMovedHandler(new Action<int, int>(OnSongMoved));
        }
        if (newList != null)
        {
            newList.AddCurrentSongChangedHandler(new Action<int, ColoredItemBase>(OnCurrentSongChanged));
            newList.AddContentsChangedHandler(new Action(RefreshState));
            newList.AddSongAddedHandler(new Action<int, ColoredItemBase>(OnSongChanged));
            newList.AddSongRemovedHandler(new Action<int, ColoredItemBase>(OnSongChanged));
            newList.AddSongUpdatedHandler(new Action<int, ColoredItemBase>(OnSongChanged));
            newList.AddSongMovedHandler(new Action<int, int>(OnSongMoved));
        }
    }
    /// <summary>
    /// These three handlers ignore their arguments and recompute everything. Adding, removing or
    /// moving one item can shift the index and normalized index of the current song even when it is
    /// not the item reported.
    /// </summary>
    private void OnCurrentSongChanged(int index, ColoredItemBase item)
    {
        RefreshState();
    }
    private void OnSongChanged(int index, ColoredItemBase item)
    {
        RefreshState();
    }
    private void OnSongMoved(int fromIndex, int toIndex)
    {
        RefreshState();
    }
    /// <summary>
    /// Computes fresh values from the host's current list, compares each with its cached field, and
    /// notifies only for those that differ. Repeated calls with no change in the list fire nothing.
    /// </summary>
    protected void RefreshState()
    {
        // These defaults stand when there is no list, the list is empty, or no song is current.
        int newProgramNumber = -1;
        int newSongIndex = -1;
        float newNormalizedIndex = -1f;
        SetListModel setList = host.GetCurrentSetList();
        if (setList != null && setList.GetPlaylistItems().Count > 0)
        {
            SongEntry current = setList.GetCurrent();
            if (current != null)
            {
                newProgramNumber = current.GetBankedProgramNumber();
                newSongIndex = setList.GetPlaylistItems().IndexOf(current);
                // The song's index is scaled by the list's item count to give the float value
                // exposed as binding point 23.
                newNormalizedIndex = ParameterBinding.NormalizeValue(newSongIndex, setList.GetPlaylistItems().Count);
            }
        }
        // The ids match the extended points in ListBindingPoints: 24 is the banked program number,
        // 22 the song index and 23 the normalized index.
        if (newProgramNumber != programNumber)
        {
            subscriptions.Notify(24);
            programNumber = newProgramNumber;
        }
        if (newSongIndex != songIndex)
        {
            songIndex = newSongIndex;
            subscriptions.Notify(22);
        }
        if (newNormalizedIndex != normalizedIndex)
        {
            normalizedIndex = newNormalizedIndex;
            subscriptions.Notify(23);
        }
        // With no list, the name becomes empty, and moving from a named list to none notifies id
        // 26.
        string text = (setList == null) ? string.Empty : setList.GetDisplayName();
        if (text != setListName)
        {
            setListName = text;
            subscriptions.Notify(26);
        }
        // The song name is empty when there is no list or no current song, and notifies id 25 on
        // change.
        string text2 = (setList == null) ? string.Empty : ((setList.GetCurrent() == null) ? string.Empty : setList.GetCurrent().GetSongName());
        if (currentSongName != text2)
        {
            currentSongName = text2;
            subscriptions.Notify(25);
        }
    }
    string IBindingSource.GetStoredName()
    {
        return StringTable2.cca(-1952057679);
    }
    IEnumerable<string> IBindingSource.GetBindingAliases()
    {
        yield break;
    }
    bool IBindingSource.__n7b1c92a38126d36a3ff79155()
    {
        return AppInfo.HasEdition(FeatureFlag.Patches);
    }
    bool IBindingSource.CanBindAsTarget()
    {
        return true;
    }
    /// <summary>
    /// Reports no index levels, so binding points resolve straight to this provider without
    /// indices.
    /// </summary>
    int IBindingSource.GetIndexLevelCount()
    {
        return 0;
    }
    string IBindingSource.GetIndexLevelName(int index)
    {
        throw new NotImplementedException();
    }
    IEnumerable<int> IBindingSource.GetIndexLevelValues(int index)
    {
        throw new NotImplementedException();
    }
    string IBindingSource.GetIndexValueText(int index, int value)
    {
        throw new NotImplementedException();
    }
    /// <summary>
    /// Ignores the indices and returns this object, which is itself the BindingSource.
    /// </summary>
    BindingSource IBindingSource.ResolveBindingPoints(int[] indices)
    {
        return this;
    }
    /// <summary>
    /// Matches ResolveBindingPoints: this provider resolves from itself.
    /// </summary>
    public IBindingSource GetResolvedFrom()
    {
        return this;
    }
    public string GetBindingDisplayName()
    {
        return Localizer.Localize(StringTable2.cca(-1952057508));
    }
    public string GetPickerDescription(bool detailed)
    {
        return Localizer.Localize(StringTable2.cca(-1952057523));
    }
    /// <summary>
    /// Lists points in two groups chosen by the flags. The index group yields 22 points with ids 0
    /// to 21, and the extended group yields ids 22 to 26. With both flags false, nothing is
    /// yielded.
    /// </summary>
    public IEnumerable<BindingPoint> ListBindingPoints(bool includeExtendedBindings, bool includeIndexBindings)
    {
        if (includeIndexBindings)
        {
            yield return new BindingPoint(16, StringTable2.cca(-1952060410), Localizer.Localize(StringTable2.cca(-1952060377)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(17, StringTable2.cca(-1952060222), Localizer.Localize(StringTable2.cca(-1952060189)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(18, StringTable2.cca(-1952060226), Localizer.Localize(StringTable2.cca(-1952060067)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(19, StringTable2.cca(-1952060034), Localizer.Localize(StringTable2.cca(-1952060131)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(4, StringTable2.cca(-1952060098), Localizer.Localize(StringTable2.cca(-1952060124)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(5, StringTable2.cca(-1952059954), Localizer.Localize(StringTable2.cca(-1952059916)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(6, StringTable2.cca(-1952060002), Localizer.Localize(StringTable2.cca(-1952060032)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(7, StringTable2.cca(-1952059994), Localizer.Localize(StringTable2.cca(-1952058808)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(8, StringTable2.cca(-1952058770), Localizer.Localize(StringTable2.cca(-1952058857)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(9, StringTable2.cca(-1952058824), Localizer.Localize(StringTable2.cca(-1952058847)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(10, StringTable2.cca(-1952058678), Localizer.Localize(StringTable2.cca(-1952058640)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(11, StringTable2.cca(-1952058726), Localizer.Localize(StringTable2.cca(-1952058752)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(12, StringTable2.cca(-1952058710), Localizer.Localize(StringTable2.cca(-1952058548)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(13, StringTable2.cca(-1952058514), Localizer.Localize(StringTable2.cca(-1952058608)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(14, StringTable2.cca(-1952058574), Localizer.Localize(StringTable2.cca(-1952058416)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(15, StringTable2.cca(-1952058386), Localizer.Localize(StringTable2.cca(-1952058484)), BindingPointKind.Command, BindingPointParameterKind.None);
            // These four command points, ids 0, 1, 20 and 21, take a popup parameter; the other
            // commands take none.
            yield return new BindingPoint(0, StringTable2.cca(-1952058454), Localizer.Localize(StringTable2.cca(-1952059320)), BindingPointKind.Command, BindingPointParameterKind.Popup);
            yield return new BindingPoint(1, StringTable2.cca(-1952059289), Localizer.Localize(StringTable2.cca(-1952059387)), BindingPointKind.Command, BindingPointParameterKind.Popup);
            yield return new BindingPoint(20, StringTable2.cca(-1952059360), Localizer.Localize(StringTable2.cca(-1952059143)), BindingPointKind.Command, BindingPointParameterKind.Popup);
            yield return new BindingPoint(21, StringTable2.cca(-1952059242), Localizer.Localize(StringTable2.cca(-1952059217)), BindingPointKind.Command, BindingPointParameterKind.Popup);
            yield return new BindingPoint(2, StringTable2.cca(-1952059068), Localizer.Localize(StringTable2.cca(-1952059032)), BindingPointKind.Float, BindingPointParameterKind.None);
            yield return new BindingPoint(3, StringTable2.cca(-1952059125), Localizer.Localize(StringTable2.cca(-1952059089)), BindingPointKind.Float, BindingPointParameterKind.None);
        }
        if (includeExtendedBindings)
        {
            // These five points are the ones RefreshState notifies when their values change.
            yield return new BindingPoint(22, StringTable2.cca(-1952058930), Localizer.Localize(StringTable2.cca(-1952058890)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint(23, StringTable2.cca(-1952058984), Localizer.Localize(StringTable2.cca(-1952059005)), BindingPointKind.Float, BindingPointParameterKind.None);
            yield return new BindingPoint(24, StringTable2.cca(-1952058972), Localizer.Localize(StringTable2.cca(-1952057778)), BindingPointKind.BankedProgramNumber, BindingPointParameterKind.None);
            yield return new BindingPoint(25, StringTable2.cca(-1952057742), Localizer.Localize(StringTable2.cca(-1952057829)), BindingPointKind.Object, BindingPointParameterKind.None);
            yield return new BindingPoint(26, StringTable2.cca(-1952057854), Localizer.Localize(StringTable2.cca(-1952057801)), BindingPointKind.Object, BindingPointParameterKind.None);
        }
    }
    public IEnumerable<string> GetEmptyNames()
    {
        yield break;
    }
    /// <summary>
    /// Returns the same table that RefreshState notifies, so subscribers register here.
    /// </summary>
    public SubscriptionTable Notifier()
    {
        return subscriptions;
    }
    /// <summary>
    /// Does nothing when there is no current list or it is empty. Otherwise the id's low bit
    /// becomes the primary flag, and the rest of the id picks the action. Each selection goes
    /// through the set list's request methods rather than setting state here.
    /// </summary>
    public void SetBindingValue(int bindingId, float value, uint flags, int index)
    {
        SetListModel setList = host.GetCurrentSetList();
        if (setList == null || setList.GetPlaylistItems().Count == 0)
        {
            return;
        }
        // An even id is primary. For example, 7 gives isPrimary false and becomes 6, so an odd id
        // reaches the same case as the even id just below it.
        bool isPrimary = (bindingId & 1) == 0;
        bindingId = bindingId / 2 * 2;
        BindingKind kind = (BindingKind)bindingId;
        switch (kind)
        {
        case BindingKind.SelectSong:
        case BindingKind.SelectSongAbsolute:
            // An index outside the playlist is ignored.
            if (index >= 0 && index < setList.GetPlaylistItems().Count)
            {
                setList.RequestSetCurrent(ItemActionKind.Midi, setList.GetPlaylistItems()[index], isPrimary, StringTable2.cca(-1952057536));
            }
            return;
        case BindingKind.SelectPerfAbsolute:
        case BindingKind.SelectPerf:
        {
            // Here the index is treated as a program number, and an unmatched number selects
            // nothing.
            SongEntry song = setList.FindItemByNumber(index);
            if (song != null)
            {
                setList.RequestSetCurrent(ItemActionKind.Midi, song, isPrimary, StringTable2.cca(-1952057536));
            }
            return;
        }
        case BindingKind.SelectLinear:
        case BindingKind.SelectLinearWrap:
        {
            // Maps value 0..1 onto positions 0..count-1, with 0.49 added before truncating. With 5
            // songs and value 0.6, 4 × 0.6 = 2.4 becomes 2.89 and truncates to 2. Value 1 gives
            // 4.49, which truncates to 4.
            int position = (int)((setList.GetPlaylistItems().Count - 1) * value + 0.49f);
            if (position >= 0 && position < setList.GetPlaylistItems().Count)
            {
                setList.RequestSetCurrent(ItemActionKind.Midi, setList.GetPlaylistItems()[position], isPrimary, StringTable2.cca(-1952057536));
            }
            return;
        }
        case BindingKind.SelectPerformanceLinear:
        case BindingKind.SelectPerformanceLinearWrap:
        {
            // The value is truncated toward zero and used as a program number, so 12.7 looks up
            // number 12.
            int number = (int)value;
            SongEntry song = setList.FindItemByNumber(number);
            if (song != null)
            {
                setList.RequestSetCurrent(ItemActionKind.Midi, song, isPrimary, StringTable2.cca(-1952057536));
            }
            return;
        }
        case BindingKind.SelectSongLinear:
        case BindingKind.SelectSongLinearWrap:
        {
            // Here the value is a raw playlist position, not a 0..1 fraction.
            int position = (int)value;
            if (position >= 0 && position < setList.GetPlaylistItems().Count)
            {
                setList.RequestSetCurrent(ItemActionKind.Midi, setList.GetPlaylistItems()[position], isPrimary, StringTable2.cca(-1952057536));
            }
            return;
        }
        case BindingKind.AdvPerformance:
        case BindingKind.AdvPerformanceWrap:
            // Wrap and non-wrap kinds take the same path. Wrapping follows the host singleton's
            // WrapAtEndOfSetList setting.
            setList.SelectOffset(ItemActionKind.Midi, 1, isPrimary, HostController.GetInstance().WrapAtEndOfSetList, StringTable2.cca(-1952057536));
            return;
        case BindingKind.RetPerformance:
        case BindingKind.RetPerformanceWrap:
            setList.SelectOffset(ItemActionKind.Midi, -1, isPrimary, HostController.GetInstance().WrapAtEndOfSetList, StringTable2.cca(-1952057536));
            return;
        case BindingKind.AdvSong:
        case BindingKind.AdvSongWrap:
            setList.SelectFirst(ItemActionKind.Midi, isPrimary);
            return;
        case BindingKind.RetSong:
        case BindingKind.RetSongWrap:
            setList.SelectLast(ItemActionKind.Midi, isPrimary);
            return;
        case BindingKind.AdvSet:
        case BindingKind.AdvSetWrap:
            // Moves one step forward or back through SelectRelative, which takes no wrap setting
            // or source string.
            setList.SelectRelative(ItemActionKind.Midi, 1, isPrimary);
            return;
        case BindingKind.RetSet:
        case BindingKind.RetSetWrap:
            setList.SelectRelative(ItemActionKind.Midi, -1, isPrimary);
            return;
        default:
            return;
        }
    }
    /// <summary>
    /// Returns 0 when there is no list. Unlike SetBindingValue, the id is not rounded to even here,
    /// so only the exact kinds listed are read and any other id throws.
    /// </summary>
    public float GetBindingValue(int bindingId)
    {
        SetListModel setList = host.GetCurrentSetList();
        if (setList == null)
        {
            return 0f;
        }
        switch ((BindingKind)bindingId)
        {
        case BindingKind.SelectLinear:
        case BindingKind.SelectLinearWrap:
            // The linear pair reads the active item, while SelectedSongProgramIndex below reads
            // the current item. Both are scaled by the playlist count.
            return ParameterBinding.NormalizeValue(setList.GetPlaylistItems().IndexOf(setList.GetActiveItem()), setList.GetPlaylistItems().Count);
        case BindingKind.SelectedSongProgramIndex:
            return ParameterBinding.NormalizeValue(setList.GetPlaylistItems().IndexOf(setList.GetCurrent()), setList.GetPlaylistItems().Count);
        case BindingKind.SelectViewable:
        {
            SongEntry current = setList.GetCurrent();
            // Returns the raw position as a float, not a normalized value.
            return setList.GetPlaylistItems().IndexOf(current);
        }
        case BindingKind.SelectSongLinear:
        case BindingKind.SelectSongLinearWrap:
        {
            SongEntry active = setList.GetActiveItem();
            return setList.GetPlaylistItems().IndexOf(active);
        }
        case BindingKind.SelectedPerformanceProgramIndex:
        {
            SongEntry current = setList.GetCurrent();
            if (current == null)
            {
                // With no current song, this returns a fixed value, unlike the -1 returned by the
                // performance-linear pair below.
                return 2097151f;
            }
            return current.GetBankedProgramNumber();
        }
        case BindingKind.SelectPerformanceLinear:
        case BindingKind.SelectPerformanceLinearWrap:
        {
            SongEntry active = setList.GetActiveItem();
            if (active == null)
            {
                return -1f;
            }
            return active.GetBankedProgramNumber();
        }
        default:
            throw new NotImplementedException(StringTable2.cca(-1952057482));
        }
    }
    /// <summary>
    /// Returns an empty string when there is no list or no current song. Kinds other than the two
    /// handled here throw.
    /// </summary>
    object IValueProvider.GetObjectValue(int bindingId)
    {
        SetListModel setList = host.GetCurrentSetList();
        if (setList == null)
        {
            return string.Empty;
        }
        switch ((BindingKind)bindingId)
        {
        case BindingKind.ProgramName:
        {
            SongEntry current = setList.GetCurrent();
            if (current == null)
            {
                return string.Empty;
            }
            return current.GetSongName();
        }
        case BindingKind.SetListName:
            return setList.GetDisplayName();
        }
        throw new NotImplementedException(StringTable2.cca(-1952057584));
    }
    /// <summary>
    /// Only the three normalized kinds have a range, always 0 to 1. Asking for any other kind
    /// throws.
    /// </summary>
    public FloatRange GetBindingRange(int bindingId)
    {
        BindingKind kind = (BindingKind)bindingId;
        if (kind != BindingKind.SelectLinear && kind != BindingKind.SelectLinearWrap && kind != BindingKind.SelectedSongProgramIndex)
        {
            throw new NotImplementedException(StringTable2.cca(-1952057560));
        }
        return new FloatRange(0f, 1f);
    }
    /// <summary>
    /// Returns the cached positional provider for song selection or the program-number provider for
    /// performance selection. Other kinds get null.
    /// </summary>
    public IIndexProvider GetIndexProvider(int bindingId)
    {
        switch ((BindingKind)bindingId)
        {
        case BindingKind.SelectSong:
        case BindingKind.SelectSongAbsolute:
            if (indexOptionSource == null)
            {
                indexOptionSource = new IndexOptionSource(this);
            }
            return indexOptionSource;
        case BindingKind.SelectPerfAbsolute:
        case BindingKind.SelectPerf:
            if (itemIndexOptionSource == null)
            {
                itemIndexOptionSource = new ItemIndexOptionSource(this);
            }
            return itemIndexOptionSource;
        default:
            return null;
        }
    }
    /// <summary>
    /// The event hands over the list being left, and the new list is read from the host.
    /// </summary>
    private void OnSetListSwitched(SetListModel oldList)
    {
        SubscribeListEvents(host.GetCurrentSetList(), oldList);
    }
    /// <summary>
    /// Offers playlist positions as choices and shows them shifted by
    /// ProgramNumberConverter.ProgramNumberOffset.
    /// </summary>
    private sealed class IndexOptionSource : IndexProviderBase, IIndexProvider
    {
        private SelectionBindingProvider owner;
        public IndexOptionSource(SelectionBindingProvider owner)
        {
            this.owner = owner;
        }
        /// <summary>
        /// Always offers 255 choices, 0 to 254, whatever the playlist length.
        /// </summary>
        public IEnumerable<int> GetIndices()
        {
            return Enumerable.Range(0, 255);
        }
        /// <summary>
        /// Positions inside the playlist are labelled with the offset number and the song name. Any
        /// other position gets the localized label with the number only.
        /// </summary>
        public string GetItemLabel(int index)
        {
            SetListModel setList = owner.host.GetCurrentSetList();
            if (setList != null && index >= 0 && index < setList.GetPlaylistItems().Count)
            {
                return string.Format(StringTable2.cca(-1952057816), index + ProgramNumberConverter.ProgramNumberOffset, setList.GetPlaylistItems()[index].GetSongName());
            }
            return string.Format(Localizer.Localize(StringTable2.cca(-1952057637)), index + ProgramNumberConverter.ProgramNumberOffset);
        }
        public string FormatIndexLabel(int index)
        {
            return string.Format(Localizer.Localize(StringTable2.cca(-1952057654)), index + ProgramNumberConverter.ProgramNumberOffset);
        }
        public string GroupTitle()
        {
            return StringTable2.cca(-1952057601);
        }
        /// <summary>
        /// Undoes the display offset, then accepts the 255 entries GetIndices offers (0..254).
        /// Anything else throws InvalidDataException.
        /// </summary>
        public int ParseIndex(string text)
        {
            int index;
            if (int.TryParse(text, out index))
            {
                index -= ProgramNumberConverter.ProgramNumberOffset;
                if (index >= 0 && index < 255)
                {
                    return index;
                }
            }
            throw new InvalidDataException(StringTable2.cca(-1952057625));
        }
    }
    /// <summary>
    /// Offers the banked program numbers of the current playlist as choices, rather than positions.
    /// </summary>
    private sealed class ItemIndexOptionSource : IndexProviderBase, IIndexProvider
    {
        private SelectionBindingProvider owner;
        public ItemIndexOptionSource(SelectionBindingProvider owner)
        {
            this.owner = owner;
        }
        public IEnumerable<int> GetIndices()
        {
            SetListModel setList = owner.host.GetCurrentSetList();
            if (setList == null)
            {
                return Enumerable.Empty<int>();
            }
            // Duplicates are dropped and the rest sorted ascending: songs numbered 5, 3, 5 give
            // choices 3 and 5. With no list, there are no choices.
            return setList.GetPlaylistItems().Select(song => song.GetBankedProgramNumber()).Distinct().OrderBy(number => number);
        }
        public string GetItemLabel(int index)
        {
            SetListModel setList = owner.host.GetCurrentSetList();
            if (setList != null)
            {
                // The label looks the number up in the list, so a number with no song falls back
                // to the label without a name.
                SongEntry song = setList.FindItemByNumber(index);
                if (song != null)
                {
                    return string.Format(StringTable2.cca(-1952057816), ProgramNumberConverter.FormatProgramNumber(index), song.GetSongName());
                }
            }
            return string.Format(Localizer.Localize(StringTable2.cca(-1952057637)), ProgramNumberConverter.FormatProgramNumber(index));
        }
        public string FormatIndexLabel(int index)
        {
            return string.Format(Localizer.Localize(StringTable2.cca(-1952057654)), ProgramNumberConverter.FormatProgramNumber(index));
        }
        public string GroupTitle()
        {
            return StringTable2.cca(-1952057713);
        }
        /// <summary>
        /// Accepts any number TryParseProgramNumber parses, without checking it against the
        /// playlist. Text it cannot parse throws InvalidDataException.
        /// </summary>
        public int ParseIndex(string text)
        {
            int number;
            if (ProgramNumberConverter.TryParseProgramNumber(text, out number))
            {
                return number;
            }
            throw new InvalidDataException(StringTable2.cca(-1952057625));
        }
    }
}
