/*
 * Shows the current set list's entries in a grid list, either every entry with section headers or
 * a fuzzy-search subset ranked by score. The panel is its own list provider, so GetItemCount and
 * GetItemView read `_filteredData` while a search is active and the set list's songs otherwise;
 * every switch between the two modes is followed by ReloadData. On each set-list switch it moves
 * its model and history handlers from the old set list to the new one, clears the search and
 * reselects the model's current song. Layout settings drive the fonts and grid metrics that the
 * cell classes read when they are bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;
using PetaJson;

public sealed class ItemBrowserPanel : ChannelPanel, IListProvider, IProvideCommandTarget, IJsonLoaded, IListHost, ITitled
{
    /// <summary>
    /// Order matters here: `_layoutSettings` must be set before
    /// SetupPanelLayoutAndThemeInferredCoefficients runs, and `_searchResultsList` and `_btnExpand`
    /// are only assigned inside the view initializer, so the calls after it would fail if moved
    /// above it.
    /// </summary>
    public ItemBrowserPanel()
    {
        _layoutSettings = ListLayoutSettings.Defaults;
        AutomationGroup = true;
        AutomationId = StringTable2.cca(-1952182953);
        Width = -1;
        Height = -1;
        TakesFocus = true;
        _commandDispatcher = new CommandDispatcher(this);
        _editor = new SetListEditor(this);

        GetChannels().InitSubViews = new View[]
        {
            new LinearLayout(Orientation.Horizontal)
            {
                Gravity = Gravity.Left | Gravity.CenterY,
                Padding = new EdgeInsets(10, 0, 10, 0),
                InitSubViews = new View[]
                {
                    _btnCommand = new Button(string.Empty)
                    {
                        Width = 22,
                        Height = 22,
                        TakesFocus = false,
                        Background = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
                        {
                            new StyleSelector<IDrawable>.Option(ControlState.Checked, ControlState.Checked, new ImageDrawable(StringTable2.cca(-1952165564), Gravity.Center, GuiTheme.TooltipColor)),
                            new StyleSelector<IDrawable>.Option(new ImageDrawable(StringTable2.cca(-1952165724), Gravity.Center, GuiTheme.TooltipColor)),
                        }),
                        Click = () => AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952082021), null),
                        Gone = !AppInfo.HasEdition(FeatureFlag.Advanced),
                        TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952165604)), Localizer.Localize(StringTable2.cca(-1952165624))),
                        Tag = new IndexSelection(new int[] { 18 }),
                    },

                    _btnExpand = new Button(string.Empty)
                    {
                        Width = 22,
                        Height = 22,
                        TakesFocus = false,
                        Click = ToggleExpanded,
                        TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952182975)), Localizer.Localize(StringTable2.cca(-1952182924))),
                    },
                }
            },

            new TabBar.Tab(Localizer.Localize(StringTable2.cca(-1952183037)), _searchResultsList = new ListView()
            {
                ListLayout = new GridListLayout()
                {
                    RowHeight = 72
                },
                Background = GuiTheme.LinkColor,
                Width = -1,
                Height = -1,
                VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar,
                HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar,
                MultiSelect = true,
            }),

            new LinearLayout(Orientation.Horizontal)
            {
                Gravity = Gravity.Right | Gravity.CenterY,
                Padding = new EdgeInsets(10, 0, 10, 0),
                InitSubViews = new View[0],
            },
        };
        GetChannels().SelectIndex(0);

        // Makes the list call back into this panel's IListProvider members for row counts, header
        // tests and cell views.
        _searchResultsList.Provider = this;
        UpdateExpandButton();
        // Needs the list built above, because it casts its ListLayout to GridListLayout and writes
        // the row, column and header sizes into it.
        SetupPanelLayoutAndThemeInferredCoefficients();
        // `_setList` stays null until the first switch notification, so until then the list shows
        // zero rows and most model-driven handlers return early.
        HostController.GetInstance().AddSetListSwitchedHandler(OnSetListSwitched);
    }

    /// <summary>
    /// Current set list, attached to by OnSetListSwitched; null when there is none.
    /// </summary>
    SetListModel _setList;
    Button _btnCommand;
    Button _btnExpand;
    ListView _searchResultsList;
    /// <summary>
    /// Active search text; null means no search, and SetQuickSearch turns empty strings into null
    /// so both count as no search.
    /// </summary>
    string _search;
    /// <summary>
    /// Non-null exactly while a search is active; this is the flag that switches the provider
    /// between filtered rows and the full set list.
    /// </summary>
    List<SongEntry> _filteredData;
    /// <summary>
    /// Set only while HideQuickSearch resets the quick controller, so a SetQuickSearch(null)
    /// arriving in that window skips reselecting the model's current song.
    /// </summary>
    bool _modelUpdating;
    bool _expanded;
    ListLayoutSettings _layoutSettings;
    GuiKit.Font _headerFont;
    GuiKit.Font _normalFont;
    GuiKit.Font _currentFont;
    /// <summary>
    /// Remembered from Find and read when quick input ends, to decide whether to close the
    /// workspace sidebar.
    /// </summary>
    bool _restoreSearchBarToFull;
    CommandDispatcher _commandDispatcher;
    SetListEditor _editor;

    /// <summary>
    /// Keeps the current row scrolled into view after a resize, before the base class handles the
    /// new bounds.
    /// </summary>
    protected override void OnBoundsChanged()
    {
        _searchResultsList.EnsureItemVisible(_searchResultsList.CurrentItem);
        base.OnBoundsChanged();
    }

    /// <summary>
    /// Callback for the quick controller's text input: each edit re-filters, and one fixed value
    /// ends the input instead of being searched for.
    /// </summary>
    private void SetQuickSearch(string s)
    {
        // On the ending value, if the panel is collapsed and Find asked for restoring, the
        // enclosing workspace sidebar is closed; the search itself is left unchanged.
        if (s == StringTable2.cca(-1952167919))
        {
            var layout = SuperviewOfType<WorkspaceLayout>();
            if (!IsExpanded() && _restoreSearchBarToFull)
            {
                layout.SetSidebarOpen(false);
            }
            return;
        }

        // Work out new search
        if (String.IsNullOrEmpty(s))
            s = null;

        // No change?
        if (_search == s)
            return;

        // No data list?
        if (_setList == null)
            return;

        // Save new search
        _search = s;

        // Apply search filter
        if (_search != null)
        {
            // Only SongEntry items are scored, so section headers never appear in results. Songs
            // scoring 0 or less are dropped and the rest sorted best first; for example scores A
            // 0.8, B 0, C 0.3 give [A, C]. OrderByDescending is stable, so equal scores keep
            // set-list order.
            _filteredData = _setList.GetSongs().OfType<SongEntry>()
                .Select(ScoreSong)
                .Where(o => o.GetSecond() > 0)
                .OrderByDescending(o => o.GetSecond())
                .Select(o => o.GetFirst())
                .ToList();
        }
        else
        {
            _filteredData = null;
        }

        // Reload items
        _searchResultsList.ReloadData();

        // Select the first item
        if (_filteredData != null)
        {
            // An empty result leaves nothing to select; otherwise the best match becomes the
            // current and selected row.
            if (_filteredData.Count > 0)
            {
                _searchResultsList.MoveCurrentItem(0, SelectMode.Select, true);
            }
        }
        else
        {
            // Back in full-list mode, reselect the model's current song unless this call came from
            // HideQuickSearch.
            if (!_modelUpdating)
            {
                UpdateSelectionToModel();
            }
        }
    }

    /// <summary>
    /// The flag brackets the SetMode call so any search-clearing callback it triggers does not move
    /// the selection.
    /// </summary>
    void HideQuickSearch()
    {
        _modelUpdating = true;
        AppHost.Shell.QuickController.SetMode(QuickControllerAction.None);
        _modelUpdating = false;
    }

    /// <summary>
    /// Unlike SetQuickSearch(null), this always reloads and reselects even when no search was
    /// active, and it does not need `_setList` to be present.
    /// </summary>
    void ClearSearch()
    {
        _search = null;
        _filteredData = null;
        _searchResultsList.ReloadData();
        UpdateSelectionToModel();
    }

    /// <summary>
    /// Any change in focus presence cancels quick input mode before the base class runs.
    /// </summary>
    public override void OnFocusPresenceChanged()
    {
        AppHost.Shell.QuickController.SetMode(QuickControllerAction.None);
        base.OnFocusPresenceChanged();
    }

    /// <summary>
    /// The four song handlers forward model indices unchanged, which match list rows when no search
    /// is active.
    /// </summary>
    void OnSongAdded(int index, ColoredItemBase item)
    {
        _searchResultsList.InsertItem(index);
    }

    void OnSongRemoved(int index, ColoredItemBase item)
    {
        _searchResultsList.DeleteItem(index);
    }

    void OnSongMoved(int from, int to)
    {
        _searchResultsList.MoveItem(from, to);
    }

    void OnSongUpdated(int index, ColoredItemBase item)
    {
        _searchResultsList.ReloadItem(index);
    }

    void OnStateChanged()
    {
    }

    /// <summary>
    /// A wholesale contents change drops the search and reloads everything.
    /// </summary>
    void OnContentsChanged()
    {
        ClearSearch();
    }

    /// <summary>
    /// Cancels quick input and the search, clears the highlight on the previous song's cell if that
    /// cell is realized, then highlights the new current song.
    /// </summary>
    void OnCurrentSongChanged(int index, ColoredItemBase previous)
    {
        if (_setList == null)
            return;

        AppHost.Shell.QuickController.SetMode(QuickControllerAction.None);
        SetQuickSearch(null);

        if (previous != null)
        {
            // The previous song's row is found by its position in the full set list; cells not
            // currently realized come back null and are skipped.
            var cell = _searchResultsList.FindActiveItem<ItemCell>(_setList.GetSongs().IndexOf(previous));
            if (cell != null)
                cell.SetSelected(false);
        }

        UpdateSelectionToModel();
    }

    /// <summary>
    /// Scrolls to, highlights and selects the model's current song using its full-list index; does
    /// nothing when there is no set list or no current song.
    /// </summary>
    void UpdateSelectionToModel()
    {
        if (_setList == null)
            return;

        var current = _setList.GetCurrent();
        if (current != null)
        {
            int index = _setList.GetSongs().IndexOf(current);
            // Scrolls only when the list is visible through its whole superview chain.
            if (_searchResultsList.IsSuperVisible)
                _searchResultsList.EnsureItemVisible(index, 0);

            var cell = _searchResultsList.FindActiveItem<ItemCell>(index);
            if (cell != null)
                cell.SetSelected(true);

            _searchResultsList.MoveCurrentItem(index, SelectMode.Select, true);
        }
    }

    /// <summary>
    /// History edits start by leaving search mode so the batched list updates apply to full-list
    /// rows; StartUpdates here pairs with EndUpdates in OnHistoryEndUpdate.
    /// </summary>
    void OnHistoryBeginUpdate()
    {
        SetQuickSearch(null);
        _searchResultsList.StartUpdates();
    }

    void OnHistoryEndUpdate()
    {
        _searchResultsList.EndUpdates();
        // The selection follows the last batched change only while the list has some focus
        // presence.
        if (_searchResultsList.FocusPresence != Presence.None)
            _searchResultsList.UpdateSelectionToLastUpdate();
        SourceFilesDialog.RefreshInstance();
    }

    public bool IsExpanded()
    {
        return _expanded;
    }

    /// <summary>
    /// The button image is rebuilt only when the state actually changes.
    /// </summary>
    public void SetExpanded(bool value)
    {
        if (_expanded != value)
        {
            _expanded = value;
            UpdateExpandButton();
        }
    }

    void ToggleExpanded()
    {
        SetExpanded(!IsExpanded());
    }

    /// <summary>
    /// Picks one of two image pairs for the expand button according to `_expanded`.
    /// </summary>
    void UpdateExpandButton()
    {
        if (_expanded)
        {
            _btnExpand.Image = new SelectDrawable(
                new ImageDrawable(StringTable2.cca(-1952182985), Gravity.Center, GuiTheme.TooltipColor),
                new ImageDrawable(StringTable2.cca(-1952182824), Gravity.Center)
            );
            return;
        }

        _btnExpand.Image = new SelectDrawable(
            new ImageDrawable(StringTable2.cca(-1952182795), Gravity.Center),
            new ImageDrawable(StringTable2.cca(-1952182888), Gravity.Center)
        );
    }

    void IListProvider.SetList(GuiKit.Composited.ListView listView)
    {
    }

    /// <summary>
    /// Zero without a set list; otherwise the filtered count while searching, else the full song
    /// count.
    /// </summary>
    int IListProvider.GetItemCount()
    {
        if (_setList == null)
            return 0;
        if (_filteredData == null)
            return _setList.GetSongs().Count;
        return _filteredData.Count;
    }

    double IListProvider.GetItemHeight(int item)
    {
        return 0;
    }

    /// <summary>
    /// Filtered rows are never headers; in full-list mode any TitledSetting entry is shown as a
    /// section header.
    /// </summary>
    bool IListProvider.IsHeaderItem(int item)
    {
        if (_filteredData != null)
            return false;
        return _setList.GetSongs()[item] is TitledSetting;
    }

    /// <summary>
    /// Cells are taken from the list's reuse pool when available and rebound, so Bind must
    /// overwrite all per-row state.
    /// </summary>
    View IListProvider.GetItemView(int item)
    {
        if (_filteredData != null)
        {
            var vFiltered = _searchResultsList.GetReusableView<ItemCell>();
            if (vFiltered == null)
                vFiltered = new ItemCell();
            // The highlight flag is whether this song is the set list's current song.
            vFiltered.Bind(this, _filteredData[item], _setList.GetCurrent() == _filteredData[item]);
            return vFiltered;
        }

        var v = _setList.GetSongs()[item];

        var header = v as TitledSetting;
        if (header != null)
        {
            var vGroup = _searchResultsList.GetReusableView<SectionHeaderCell>();
            if (vGroup == null)
                vGroup = new SectionHeaderCell();
            vGroup.Bind(this, header);
            return vGroup;
        }

        var song = v as SongEntry;
        if (song != null)
        {
            var vItem = _searchResultsList.GetReusableView<ItemCell>();
            if (vItem == null)
                vItem = new ItemCell();
            vItem.Bind(this, song, _setList.GetCurrent() == song);
            return vItem;
        }

        // An entry that is neither a header nor a song gets no view.
        return null;
    }

    void IListProvider.OnItemClicked(int item, PointerKind kind)
    {
    }

    /// <summary>
    /// When opened without a pointer position, such as from the keyboard, the menu is anchored at x
    /// = 120 and at the vertical centre of the current row, converted from the list's content
    /// coordinates into this panel's.
    /// </summary>
    public override void OnContextMenu(PointerKind kind, View from, Vector? vector)
    {
        // Get the location of the current item
        if (!vector.HasValue && _searchResultsList.CurrentItem != -1)
        {
            var rc = _searchResultsList.ListLayout.GetItemRect(_searchResultsList.CurrentItem);
            vector = new Vector(120, _searchResultsList.ContentView.ConvertCoordsTo(this, rc.Center).Y);
        }

        // Display context menu
        TrackPopupMenu(KeyboardContextMenu, vector ?? new Vector(5, 5), kind);
    }

    Menu _keyboardContextMenu;
    /// <summary>
    /// Built once on first use and cached; items carry command names, plus editor and plugin
    /// entries.
    /// </summary>
    Menu KeyboardContextMenu
    {
        get
        {
            if (_keyboardContextMenu == null)
            {
                _keyboardContextMenu = new Menu(null)
                {
                    InitItems = new MenuBase[]
                    {
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952182857)), StringTable2.cca(-1952079585)),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952098248)), StringTable2.cca(-1952089017)),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952185532)), StringTable2.cca(-1952086548)),
                        new CommandMenuItem(_editor, null, false, null),
                        new MenuSeparator(),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952182874)), StringTable2.cca(-1952083548)),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952110151)), StringTable2.cca(-1952082367)),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952183422)), StringTable2.cca(-1952082431)),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952181682)), StringTable2.cca(-1952082234)),
                        new MenuSeparator(),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952181644)), StringTable2.cca(-1952120095)),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952181734)), StringTable2.cca(-1952120155)),
                        new MenuSeparator(),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952181754)), StringTable2.cca(-1952119940)),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952181726)), StringTable2.cca(-1952082788)),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952181566)), StringTable2.cca(-1952082809)),
                        new MenuSeparator(),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952086626)), StringTable2.cca(-1952086637)),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952086656)), StringTable2.cca(-1952086604)),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952066987)), StringTable2.cca(-1952067000)),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952086620)), StringTable2.cca(-1952085414)),
                        new MenuSeparator(),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952085436)), StringTable2.cca(-1952085387)),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952085401)), StringTable2.cca(-1952085482)),
                        new MenuSeparator(),
                        new PluginsMenuItem(),
                        new MenuSeparator(),
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952181534)), StringTable2.cca(-1952181626)),
                    }
                };
            }
            return _keyboardContextMenu;
        }
    }

    public ListLayoutSettings GetLayoutSettings()
    {
        return _layoutSettings;
    }

    /// <summary>
    /// Any new settings immediately recompute the fonts and grid metrics; cells pick up the new
    /// fonts the next time they are bound.
    /// </summary>
    public void SetLayoutSettings(ListLayoutSettings value)
    {
        _layoutSettings = value;
        SetupPanelLayoutAndThemeInferredCoefficients();
    }

    /// <summary>
    /// Derives three fonts from the settings, then sizes the grid by measuring sample text in the
    /// item font at the current pixel scale.
    /// </summary>
    void SetupPanelLayoutAndThemeInferredCoefficients()
    {
        _normalFont = new GuiKit.Font(GuiTheme.GetDefaultFontName(), _layoutSettings.ItemNameFontSize, _layoutSettings.ItemNameFontBold);
        _currentFont = new GuiKit.Font(GuiTheme.GetDefaultFontName(), _layoutSettings.ProgramNumberFontSize, _layoutSettings.ProgramNumberFontBold);
        _headerFont = new GuiKit.Font(GuiTheme.GetDefaultFontName(), _layoutSettings.SectionTitleFontSize, _layoutSettings.SectionTitleFontBold);

        // Work out an appropriate row size
        var sizePrototype = _normalFont.MeasureString(StringTable2.cca(-1952181586), PixelScale);
        // Joins LinesPerItem copies of a sample string and measures the result; with LinesPerItem
        // = 2 and a measured height of 48, RowHeight becomes 48 + 22 = 70.
        var sizeLines = _normalFont.MeasureString(String.Join(StringTable2.cca(-1952101417), Enumerable.Repeat(StringTable2.cca(-1952099202), _layoutSettings.LinesPerItem)), PixelScale);

        var gridLayout = ((GridListLayout)_searchResultsList.ListLayout);
        gridLayout.AutoColumnWidth = sizePrototype.Width;
        gridLayout.RowHeight = sizeLines.Height + 22; // allow enough room for selection highligh + highlight border
        // Header rows are the header font's sample height plus 20.
        gridLayout.SectionHeaderHeight = _headerFont.MeasureString(StringTable2.cca(-1952099202), PixelScale).Height + 20;
        gridLayout.NumberOfColumns = _layoutSettings.NumberOfColumns;
    }

    [Command("edit.find")]
    public void Find()
    {
        Find(false);
    }

    /// <summary>
    /// Acts as a toggle: starts text input routed to SetQuickSearch when the quick controller is
    /// idle, otherwise cancels the current mode.
    /// </summary>
    public void Find(bool restoreSearchToFull)
    {
        _restoreSearchBarToFull = restoreSearchToFull;
        var uncs = AppHost.Shell.QuickController;
        if (uncs.GetMode() == QuickControllerAction.None)
        {
            uncs.BeginTextInput(SetQuickSearch, Localizer.Localize(StringTable2.cca(-1952181421)));
            return;
        }
        uncs.SetMode(QuickControllerAction.None);
    }

    /// <summary>
    /// Settings are snapshotted before the dialog opens. Each change in the dialog is applied at
    /// once as a live preview, and cancelling restores the snapshot.
    /// </summary>
    [Command("view.adjustLayout")]
    void OnAdjustLayout()
    {
        // Setup the dialog
        var dlg = new ChannelSettingsDialog();
        var s = GetLayoutSettings();
        dlg.SetFirstValue(GetLayoutSettings().NumberOfColumns);
        dlg.SetSecondValue(GetLayoutSettings().SectionTitleFontSize);
        dlg.SetFirstFlag(GetLayoutSettings().SectionTitleFontBold);
        dlg.SetThirdValue(GetLayoutSettings().ItemNameFontSize);
        dlg.SetSecondFlag(GetLayoutSettings().ItemNameFontBold);
        dlg.SetThirdFlag(GetLayoutSettings().ShowProgramNumbers);
        dlg.SetFourthValue(GetLayoutSettings().ProgramNumberFontSize);
        dlg.SetFourthFlag(GetLayoutSettings().ProgramNumberFontBold);
        dlg.SetFifthValue(GetLayoutSettings().LinesPerItem);
        dlg.AddChanged(() =>
        {
            // A fresh struct is built from all nine dialog values, so every field is replaced on
            // each change.
            SetLayoutSettings(new ListLayoutSettings()
            {
                NumberOfColumns = dlg.GetFirstValue(),
                SectionTitleFontSize = dlg.GetSecondValue(),
                SectionTitleFontBold = dlg.GetFirstFlag(),
                ItemNameFontSize = dlg.GetThirdValue(),
                ItemNameFontBold = dlg.GetSecondFlag(),
                ShowProgramNumbers = dlg.GetThirdFlag(),
                ProgramNumberFontSize = dlg.GetFourthValue(),
                ProgramNumberFontBold = dlg.GetFourthFlag(),
                LinesPerItem = dlg.GetFifthValue(),
            });
        });
        if (!dlg.DoModal())
        {
            SetLayoutSettings(s);
            return;
        }
    }

    /// <summary>
    /// Two specific commands always go to the panel's own dispatcher. While a search is active all
    /// other commands find no target here, and otherwise they go to the set-list editor.
    /// </summary>
    ICommandTarget IProvideCommandTarget.GetCommandTarget(string command)
    {
        if (command == StringTable2.cca(-1952181626) || command == StringTable2.cca(-1952119088))
            return _commandDispatcher;

        if (_filteredData != null)
            return null;

        return _editor.GetCommandTarget();
    }

    /// <summary>
    /// Recomputes fonts and grid metrics once JSON loading finishes, so they match the panel's
    /// state after loading.
    /// </summary>
    void IJsonLoaded.OnJsonLoaded(IJsonReader jsonReader)
    {
        SetupPanelLayoutAndThemeInferredCoefficients();
    }

    SetListModel IListHost.GetSetList()
    {
        return _setList;
    }

    IEnumerable<int> IListHost.GetSelectedIndicies()
    {
        return _searchResultsList.SelectedItems;
    }

    /// <summary>
    /// Inserts at the end when nothing is selected; otherwise at the first index the list reports
    /// as selected.
    /// </summary>
    int IListHost.GetInsertLocation()
    {
        if (!_searchResultsList.SelectedItems.Any())
            return _setList.GetSongs().Count;
        return _searchResultsList.SelectedItems.First();
    }

    void IListHost.ReloadSong()
    {
        _searchResultsList.ReloadData();
    }

    void IListHost.CheckSetListLock()
    {
        AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952081975), null);
    }

    string ITitled.GetTitle()
    {
        return StringTable2.cca(-1952106155);
    }

    /// <summary>
    /// Detaches every handler from the previous set list before attaching to the current one, so
    /// events from the old model can no longer edit this list.
    /// </summary>
    void OnSetListSwitched(SetListModel previous)
    {
        if (previous != null)
        {
            previous.RemoveSongAddedHandler(OnSongAdded);
            previous.RemoveSongRemovedHandler(OnSongRemoved);
            previous.RemoveSongMovedHandler(OnSongMoved);
            previous.RemoveSongUpdatedHandler(OnSongUpdated);
            previous.RemoveStateChangedHandler(OnStateChanged);
            previous.RemoveContentsChangedHandler(OnContentsChanged);
            previous.RemoveCurrentSongChangedHandler(OnCurrentSongChanged);
            previous.GetHistory().RemoveChanging(OnHistoryBeginUpdate);
            previous.GetHistory().RemoveChanged(OnHistoryEndUpdate);
        }

        _setList = HostController.GetInstance().GetCurrentSetList();
        if (_setList != null)
        {
            _setList.AddSongAddedHandler(OnSongAdded);
            _setList.AddSongRemovedHandler(OnSongRemoved);
            _setList.AddSongMovedHandler(OnSongMoved);
            _setList.AddSongUpdatedHandler(OnSongUpdated);
            _setList.AddStateChangedHandler(OnStateChanged);
            _setList.AddContentsChangedHandler(OnContentsChanged);
            _setList.AddCurrentSongChangedHandler(OnCurrentSongChanged);
            _setList.GetHistory().AddChanging(OnHistoryBeginUpdate);
            _setList.GetHistory().AddChanged(OnHistoryEndUpdate);
        }

        // ClearSearch reloads the rows from the new set list; the following call selects its
        // current song.
        ClearSearch();
        UpdateSelectionToModel();
    }

    /// <summary>
    /// Pairs a song with its fuzzy-match score for the current `_search`, for the filter in
    /// SetQuickSearch.
    /// </summary>
    Pair<SongEntry, double> ScoreSong(SongEntry song)
    {
        return new Pair<SongEntry, double>(song, FuzzyMatcher.Score(song.GetSongName(), _search));
    }

    /// <summary>
    /// A value type, so assigning it copies every field; each Configurable attribute gives a field
    /// its configuration key.
    /// </summary>
    public struct ListLayoutSettings
    {
        [Configurable("numberOfColumns")]
        public int NumberOfColumns;

        [Configurable("sectionTitleFontSize")]
        public int SectionTitleFontSize;

        [Configurable("sectionTitleFontBold")]
        public bool SectionTitleFontBold;

        [Configurable("itemNameFontSize")]
        public int ItemNameFontSize;

        [Configurable("itemNameFontBold")]
        public bool ItemNameFontBold;

        [Configurable("showProgramNumbers")]
        public bool ShowProgramNumbers;

        [Configurable("programNumberFontSize")]
        public int ProgramNumberFontSize;

        [Configurable("programNumberFontBold")]
        public bool ProgramNumberFontBold;

        [Configurable("linesPerItem")]
        public int LinesPerItem;

        /// <summary>
        /// ShowProgramNumbers is not listed, so it defaults to false and badges start hidden.
        /// </summary>
        public static ListLayoutSettings Defaults = new ListLayoutSettings()
        {
            NumberOfColumns = 0,
            SectionTitleFontSize = 18,
            SectionTitleFontBold = true,
            ItemNameFontSize = 18,
            ItemNameFontBold = true,
            ProgramNumberFontSize = 9,
            ProgramNumberFontBold = false,
            LinesPerItem = 2,
        };
    }

    /// <summary>
    /// A grid cell whose button fills the cell, with a program-number badge placed inside the
    /// button.
    /// </summary>
    private sealed class ItemCell : LinearLayout, IRetirableView
    {
        bool _selected;
        Button _button;
        ItemCountBadge _badge;
        SongEntry _song;

        public ItemCell() : base(Orientation.Horizontal)
        {
            TakesFocus = true;
            Padding = new EdgeInsets(5);
            InitSubViews = new View[]
            {
                _button = new Button(string.Empty)
                {
                    Gravity = Gravity.Center,
                    Background = MakeBackground(GuiTheme.PanelImage),
                    Width = -1,
                    Height = -1,
                    TextColor = MakeTextColor(GuiTheme.ShadowTintColor),
                    Font = GuiTheme.TitleFont,
                    TakesFocus = true,
                    Click = ActivateItem,
                },
            };
            // The badge is added as a child of the button, so FitToButtonHeight can find the
            // button through SuperviewOfType.
            _badge = new ItemCountBadge();
            ((ICollection<View>)_button.SubViews).Add(_badge);
        }

        SelectColor MakeTextColor(Color color)
        {
            return new SelectColor(color, GuiTheme.CheckmarkColor, GuiTheme.BackdropColor, null, GuiTheme.BackdropColor);
        }

        SelectDrawable MakeBackground(IDrawable normal)
        {
            return new SelectDrawable(normal, null, GuiTheme.InputImage, null, null, GuiTheme.InputImage, null, null, null);
        }

        /// <summary>
        /// Asks the song's owning set list to make it current as a user selection. If the panel is
        /// collapsed it runs a shell command, then it closes quick search.
        /// </summary>
        public void ActivateItem()
        {
            // A retired cell has `_song` cleared, so clicks on it return here.
            if (_song == null || _song.GetOwner() == null)
                return;

            _song.GetOwner().RequestSetCurrent(ItemActionKind.UserSelect, _song, false, StringTable2.cca(-1952057536));

            var panel = SuperviewOfType<ItemBrowserPanel>();
            if (panel != null && !panel.IsExpanded())
            {
                AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952081930), null);
            }
            if (panel != null)
                panel.HideQuickSearch();
        }

        public override bool TakeFocus()
        {
            return _button.TakeFocus();
        }

        void UpdatePadding()
        {
            _badge.FitToButtonHeight();
            if (_badge.Visible)
            {
                // Pads both sides by the badge width plus 6 so the title stays centred; a 30-wide
                // badge gives 36 on the left and the right.
                _button.Padding = new EdgeInsets(_badge.Frame.Width + 6, 5, _badge.Frame.Width + 6, 5);
                return;
            }
            _button.Padding = new EdgeInsets(5);
        }

        /// <summary>
        /// Copies fonts and the line mode from the owner panel on every bind because cells are
        /// reused; `_song` must be set before SetSelected, which reads its colour.
        /// </summary>
        public void Bind(ItemBrowserPanel owner, SongEntry song, bool selected)
        {
            _badge.Text = ProgramNumberConverter.FormatProgramNumber(song.GetBankedProgramNumber());
            _badge.Visible = owner.GetLayoutSettings().ShowProgramNumbers;
            _button.Font = owner._normalFont;
            _badge.Font = owner._currentFont;
            _button.Text = song.GetSongName();
            _button.Multiline = owner.GetLayoutSettings().LinesPerItem > 1;
            UpdatePadding();
            _song = song;
            SetSelected(selected);
        }

        public bool IsSelected()
        {
            return _selected;
        }

        public void SetSelected(bool value)
        {
            _selected = value;
            // A song with its own colour always uses that colour as background, so only the text
            // colour shows selection; uncoloured songs also switch background.
            if (_song.GetColor() != Cantabile.BasicColor.Default)
            {
                _button.Background = MakeBackground(GuiTheme.InputImage.Recolor(GuiTheme.ControlStateColors[(int)_song.GetColor()]));
            }
            else
            {
                IDrawable background;
                if (!value)
                    background = GuiTheme.PanelImage;
                else
                    background = GuiTheme.InputImage.Recolor(GuiTheme.HighlightColor);
                _button.Background = MakeBackground(background);
            }
            _button.TextColor = MakeTextColor(value ? GuiTheme.BackdropColor : GuiTheme.ShadowTintColor);
        }

        /// <summary>
        /// Padding depends on the button height, so it is recomputed after the base layout has
        /// applied the new bounds.
        /// </summary>
        protected override void OnBoundsChanged()
        {
            base.OnBoundsChanged();
            UpdatePadding();
        }

        void IRetirableView.OnViewRetired()
        {
            _song = null;
        }
    }

    /// <summary>
    /// Full-width title row for a TitledSetting entry, using the owner's header font.
    /// </summary>
    private sealed class SectionHeaderCell : LinearLayout
    {
        Label _label;

        public SectionHeaderCell() : base(Orientation.Horizontal)
        {
            Padding = new EdgeInsets(5);
            InitSubViews = new View[]
            {
                _label = new Label()
                {
                    Width = -1,
                    Height = -1,
                    Background = GuiTheme.LinkColor,
                    Gravity = Gravity.Center,
                    Font = GuiTheme.TitleFont,
                    TextColor = new SelectColor(GuiTheme.SuccessColor, null, GuiTheme.BackdropColor, null, null),
                },
            };
        }

        public void Bind(ItemBrowserPanel owner, TitledSetting header)
        {
            _label.Font = owner._headerFont;
            _label.Text = header == null ? string.Empty : header.Title;
        }

        /// <summary>
        /// Swaps the label background according to whether the cell is selected, then lets the base
        /// class handle the state change.
        /// </summary>
        protected override void OnControlStateChanged(ControlState state)
        {
            IDrawable background;
            if (!StateSelected)
                background = GuiTheme.LinkColor;
            else
                background = GuiTheme.InputImage;
            _label.Background = background;
            base.OnControlStateChanged(state);
        }
    }

    /// <summary>
    /// Small label showing a song's formatted program number inside its cell's button.
    /// </summary>
    private sealed class ItemCountBadge : Label
    {
        public ItemCountBadge() : base(StringTable2.cca(-1952099202))
        {
            TextColor = GuiTheme.ShadowTintColor;
            Padding = new EdgeInsets(3);
            Gravity = Gravity.Center;
            Background = GuiTheme.ButtonImage;
        }

        /// <summary>
        /// Sizes the badge to its natural text width and the button's full height, placed at the
        /// button's origin.
        /// </summary>
        public void FitToButtonHeight()
        {
            double height = SuperviewOfType<Button>().Frame.Height;
            Frame = new Rectangle(0, 0, Measure(double.MaxValue, double.MaxValue).Width, height);
        }
    }
}
