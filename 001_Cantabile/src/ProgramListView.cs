/*
 * A vertical strip of two horizontal pagers, one listing the songs of the host's current set list
 * and one listing the states of the current song. Each pager rebinds itself when the host switches
 * set list or document. After every model change, each pager moves its selection back to the
 * model's current entry. The up and down arrows move focus between the pagers, page up and page
 * down change the focused pager's font size, and a context menu toggles the state list and program
 * numbers and resizes fonts. The file also holds a checkable menu item that selects one
 * auto-scroll behaviour.
 */
using Cantabile;
using GuiKit;
using GuiKit.Composited;

public sealed class ProgramListView : LinearLayout
{
    /// <summary>
    /// These are virtual key codes compared with Key.KeyCode. 38 and 40 are the Windows codes for
    /// the up and down arrows.
    /// </summary>
    private const int KeyUp = 38;
    private const int KeyDown = 40;

    /// <summary>
    /// This holds the pager that last held focus. OnChildFocus sets it and TakeFocus reads it, and
    /// it stays null until either pager is focused.
    /// </summary>
    private ProgramListBase focusedList;
    private SongList songList;
    private StateList stateList;

    public ProgramListView()
        : base(Orientation.Vertical)
    {
        this.AutomationGroup = true;
        this.AutomationId = StringTable2.cca(-1952171587);
        this.Width = -1;
        this.Height = -2;
        // The strip starts hidden, and callers show it by clearing Gone.
        this.Gone = true;
        this.Padding = new EdgeInsets(0.0, 8.0, 0.0, 8.0);
        this.Spacing = 8.0;
        this.Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true);

        this.songList = new SongList();
        this.songList.SetHeaderView(new Label()
        {
            Text = Localizer.Localize(StringTable2.cca(-1952171603)),
            Font = GuiTheme.DefaultFont,
            TextColor = GuiTheme.ErrorColor,
            Gravity = Gravity.Left | Gravity.CenterVertical
        });
        this.songList.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952170411)), Localizer.Localize(StringTable2.cca(-1952170425)));

        this.stateList = new StateList();
        this.stateList.SetHeaderView(new Label()
        {
            Text = Localizer.Localize(StringTable2.cca(-1952170491)),
            Font = GuiTheme.DefaultFont,
            TextColor = GuiTheme.ErrorColor,
            Gravity = Gravity.Left | Gravity.CenterVertical
        });
        this.stateList.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952170447)), Localizer.Localize(StringTable2.cca(-1952170274)));

        // This order puts the song pager above the state pager, which matches the focus moves in
        // OnSubViewKeyEvent: up leads to songs and down leads to states.
        this.InitSubViews = new GuiKit.Composited.View[]
        {
            this.songList,
            this.stateList
        };
        // Auto-selection is switched off while the host is loading and switched back on once
        // loading is done.
        HostController.GetInstance().AddLoadingHandler(this.OnLoading);
        HostController.GetInstance().AddLoadedHandler(this.OnLoaded);
    }

    private void OnLoading()
    {
        this.songList.SetAutoSelect(false);
        this.songList.SetAutoSelect(false);
    }

    private void OnLoaded()
    {
        this.songList.SetAutoSelect(true);
        this.songList.SetAutoSelect(true);
    }

    public override bool TakeFocus()
    {
        // Focus falls back to the song pager when nothing has been focused yet or the state pager
        // is hidden, so focus is not handed to a hidden list.
        if (this.focusedList == null || this.stateList.Gone == true)
        {
            this.focusedList = this.songList;
        }

        this.focusedList.TakeFocus();
        this.Invalidate();
        return true;
    }

    public override void OnChildFocus(GuiKit.Composited.View child)
    {
        // The song pager is checked first. If neither pager reports focus presence, the previous
        // choice is kept.
        if (this.songList.FocusPresence != Presence.None)
        {
            this.focusedList = this.songList;
        }
        else if (this.stateList.FocusPresence != Presence.None)
        {
            this.focusedList = this.stateList;
        }

        base.OnChildFocus(child);
    }

    /// <summary>
    /// These configurable properties forward to the pagers, so the values live in the pagers' own
    /// fields. Setting them reloads items or rebuilds fonts there.
    /// </summary>
    [Configurable("showSongProgramNumbers")]
    public bool ShowSongProgramNumbers
    {
        get
        {
            return this.songList.GetShowNumbers();
        }

        set
        {
            this.songList.SetShowNumbers(value);
        }
    }

    [Configurable("showStateProgramNumbers")]
    public bool ShowStateProgramNumbers
    {
        get
        {
            return this.stateList.GetShowNumbers();
        }

        set
        {
            this.stateList.SetShowNumbers(value);
        }
    }

    public bool IsStateListShown()
    {
        return this.stateList.Gone == false;
    }

    /// <summary>
    /// Showing and hiding only toggles Gone. While the list is hidden, TakeFocus sends focus to the
    /// song pager instead.
    /// </summary>
    public void SetStateListShown(bool shown)
    {
        this.stateList.Gone = !shown;
    }

    [Configurable("songFontSize")]
    public double SongFontSize
    {
        get
        {
            return this.songList.GetFontSize();
        }

        set
        {
            this.songList.SetFontSize(value);
        }
    }

    [Configurable("stateFontSize")]
    public double StateFontSize
    {
        get
        {
            return this.stateList.GetFontSize();
        }

        set
        {
            this.stateList.SetFontSize(value);
        }
    }

    protected override void OnSubViewKeyEvent(GuiKit.Composited.View view, GuiKit.Key key)
    {
        // Only key-down events move focus, and only across the boundary between the pagers. Up
        // from the state pager or any view inside it goes to the song pager, and down from inside
        // the song pager goes to the state pager. The key is passed on to the base handler in
        // every case.
        if (key.EventKind == KeyEventKind.Down)
        {
            if (key.KeyCode == KeyUp)
            {
                if (view == this.stateList || this.stateList.IsSuperviewOf(view))
                {
                    this.songList.TakeFocus();
                }
            }
            else if (key.KeyCode == KeyDown)
            {
                if (view == this.songList || this.songList.IsSuperviewOf(view))
                {
                    this.stateList.TakeFocus();
                }
            }
        }

        base.OnSubViewKeyEvent(view, key);
    }

    /// <summary>
    /// This pager reads the songs of the host's current set list. It acts as its own
    /// IPagerDataSource and follows the set-list model's events for additions, removals, moves,
    /// updates and current-song changes.
    /// </summary>
    private sealed class SongList : ProgramListBase, HorizontalPager.IPagerDataSource
    {
        private SetListModel setList;
        private bool showNumbers;

        public SongList()
        {
            this.SetItemSpacing(10.0);
            this.Font = GuiTheme.TitleFont;
            // The switch handler reattaches to whatever set list the host reports next, so the
            // pager follows set-list changes for as long as it exists.
            HostController.GetInstance().AddSetListSwitchedHandler(this.OnSetListSwitched);
            this.AttachSetList(HostController.GetInstance().GetCurrentSetList());
            this.SetDataSource(this);
        }

        /// <summary>
        /// Rebinding removes all six handlers from the old set list before subscribing to the new
        /// one, so a replaced set list no longer calls into this pager. A null set list leaves the
        /// pager empty, because GetCount then returns 0.
        /// </summary>
        private void AttachSetList(SetListModel newSetList)
        {
            if (this.setList != null)
            {
                this.setList.RemoveSongAddedHandler(this.OnSongAdded);
                this.setList.RemoveSongRemovedHandler(this.OnSongRemoved);
                this.setList.RemoveSongMovedHandler(this.OnSongMoved);
                this.setList.RemoveContentsChangedHandler(this.OnContentsChanged);
                this.setList.RemoveSongUpdatedHandler(this.OnSongUpdated);
                this.setList.RemoveCurrentSongChangedHandler(this.OnCurrentSongChanged);
            }

            this.setList = newSetList;
            if (this.setList != null)
            {
                this.setList.AddSongAddedHandler(this.OnSongAdded);
                this.setList.AddSongRemovedHandler(this.OnSongRemoved);
                this.setList.AddSongMovedHandler(this.OnSongMoved);
                this.setList.AddContentsChangedHandler(this.OnContentsChanged);
                this.setList.AddSongUpdatedHandler(this.OnSongUpdated);
                this.setList.AddCurrentSongChangedHandler(this.OnCurrentSongChanged);
            }

            // After rebinding, the items are reloaded and the selection is synced.
            // OnCurrentSongChanged ignores its arguments and reads the current song from the
            // model.
            this.ReloadItems();
            this.OnCurrentSongChanged(-1, null);
        }

        /// <summary>
        /// Insertions and removals are applied by index so that only the affected page changes. A
        /// move reloads every item instead.
        /// </summary>
        private void OnSongAdded(int index, ColoredItemBase item)
        {
            this.InsertItem(index);
        }

        private void OnSongRemoved(int index, ColoredItemBase item)
        {
            this.RemoveItem(index);
        }

        private void OnSongMoved(int fromIndex, int toIndex)
        {
            this.ReloadItems();
        }

        private void OnContentsChanged()
        {
            this.ReloadItems();
            // The selection index is the position of the model's current song in its song list.
            // When the song is not found, IndexOf's not-found result is passed on to
            // SetSelectedIndex.
            this.SetSelectedIndex(this.setList.GetSongs().IndexOf(this.setList.GetCurrent()));
        }

        private void OnSongUpdated(int index, ColoredItemBase item)
        {
            this.RefreshItem(index);
            this.SetSelectedIndex(this.setList.GetSongs().IndexOf(this.setList.GetCurrent()));
        }

        private void OnCurrentSongChanged(int index, ColoredItemBase item)
        {
            // AttachSetList calls this method even when the new set list is null, and this guard
            // covers that case.
            if (this.setList == null)
            {
                return;
            }

            this.SetSelectedIndex(this.setList.GetSongs().IndexOf(this.setList.GetCurrent()));
        }

        /// <summary>
        /// The count tells the pager how many pages to build, and it is 0 while no set list is
        /// attached.
        /// </summary>
        public int GetCount()
        {
            if (this.setList != null)
            {
                return this.setList.GetSongs().Count;
            }
            else
            {
                return 0;
            }
        }

        public override object GetItem(int index)
        {
            return this.setList.GetSongs()[index];
        }

        /// <summary>
        /// A song shows its name, prefixed with its formatted banked program number when numbers
        /// are on. A TitledSetting goes through its own format string. Any other object, including
        /// null, yields an empty string.
        /// </summary>
        public override string GetItemText(object item)
        {
            SongEntry song = item as SongEntry;
            if (song != null)
            {
                if (this.showNumbers == true)
                {
                    return string.Format(StringTable2.cca(-1952078601), ProgramNumberConverter.FormatProgramNumber(song.GetBankedProgramNumber()), song.GetSongName());
                }
                else
                {
                    return song.GetSongName();
                }
            }

            TitledSetting setting = item as TitledSetting;
            if (setting != null)
            {
                return string.Format(StringTable2.cca(-1952078620), setting.Title);
            }

            return string.Empty;
        }

        /// <summary>
        /// Clicking a song asks the set list to make it current. The selection is not changed here
        /// directly; the model's events set it.
        /// </summary>
        public override void ActivateItem(object item)
        {
            SongEntry song = item as SongEntry;
            if (song != null)
            {
                this.setList.RequestSetCurrent(ItemActionKind.JumpToSong, song, false, StringTable2.cca(-1952057536));
            }
        }

        public bool GetShowNumbers()
        {
            return this.showNumbers;
        }

        /// <summary>
        /// Items are reloaded because both the item text and the measured page width depend on this
        /// flag.
        /// </summary>
        public void SetShowNumbers(bool show)
        {
            this.showNumbers = show;
            this.ReloadItems();
        }

        private void OnSetListSwitched(SetListModel previous)
        {
            this.AttachSetList(HostController.GetInstance().GetCurrentSetList());
        }
    }

    /// <summary>
    /// This is the shared pager base. It owns the font size and the two fonts derived from it,
    /// creates and sizes the item buttons, and turns page up and page down into font size changes.
    /// Subclasses supply the data through GetItem, GetItemText and ActivateItem.
    /// </summary>
    private abstract class ProgramListBase : HorizontalPager
    {
        private const int KeyPageUp = 33;
        private const int KeyPageDown = 34;

        private double fontSize;
        protected GuiKit.Font PrimaryFont;
        protected GuiKit.Font SecondaryFont;

        public ProgramListBase()
        {
            // The default size of 18 applies to the song pager. StateList sets 16 in its own
            // constructor.
            this.SetFontSize(18.0);
            this.Height = -2.0;
        }

        public double GetFontSize()
        {
            return this.fontSize;
        }

        /// <summary>
        /// A primary font is built at the given size and a secondary font at three quarters of it,
        /// so 18 gives 13.5. Measure, layout and items are then refreshed so the buttons pick up
        /// the new fonts and widths. Focus presence is read before the reload, and focus is taken
        /// again afterwards if the pager had it.
        /// </summary>
        public void SetFontSize(double size)
        {
            bool hadFocus = this.FocusPresence != Presence.None;
            this.fontSize = size;
            this.PrimaryFont = new GuiKit.Font(GuiTheme.GetDefaultFontName(), this.fontSize, true);
            this.SecondaryFont = new GuiKit.Font(GuiTheme.GetDefaultFontName(), this.fontSize * 0.75, true);
            this.OnMeasureChanged();
            this.OnLayoutChanged();
            this.ReloadItems();
            if (hadFocus)
            {
                this.TakeFocus();
            }
        }

        public GuiKit.Composited.View CreateView(int index)
        {
            // A recycled button is reused when the pager has one; otherwise a new button is
            // created and bound to this list. In both cases the text and item for the index are
            // set before the button is returned.
            ProgramItemButton button = this.DequeueRecycledView<ProgramItemButton>();
            if (button == null)
            {
                button = new ProgramItemButton(this);
            }

            object item = this.GetItem(index);
            button.SetItem(this.GetItemText(item), item);
            return button;
        }

        /// <summary>
        /// A page's width is the item text plus a fixed suffix, measured in the primary font at the
        /// current pixel scale and enlarged by 10 percent: text measuring 200 gives 220. The larger
        /// primary font is used even for unselected items, so each page fits its text in either
        /// font.
        /// </summary>
        public double GetItemSize(int index)
        {
            return GuiKit.FontExtensions.MeasureString(
                this.PrimaryFont,
                this.GetItemText(this.GetItem(index)) + StringTable2.cca(-1952099202),
                this.PixelScale).Width * 1.1f;
        }

        public void RecycleView(GuiKit.Composited.View view)
        {
        }

        public abstract object GetItem(int index);

        public abstract string GetItemText(object item);

        public abstract void ActivateItem(object item);

        /// <summary>
        /// Only a height is requested, 1.5 times the font size, which is 27 for the default of 18.
        /// A width of 0 leaves the horizontal size to the layout.
        /// </summary>
        protected override Size OnMeasure(double width, double height)
        {
            return new Size(0.0, this.GetFontSize() * 1.5);
        }

        /// <summary>
        /// Page up and page down change the font size by one and return early, so the base pager
        /// does not receive them. All other keys fall through to the base handler.
        /// </summary>
        protected override void OnSubViewKeyEvent(GuiKit.Composited.View view, GuiKit.Key key)
        {
            if (key.EventKind == KeyEventKind.Down)
            {
                if (key.KeyCode == KeyPageUp)
                {
                    var size = this.GetFontSize();
                    this.SetFontSize(size + 1.0);
                    return;
                }
                else if (key.KeyCode == KeyPageDown)
                {
                    var size = this.GetFontSize();
                    this.SetFontSize(size - 1.0);
                    return;
                }
            }

            base.OnSubViewKeyEvent(view, key);
        }

        /// <summary>
        /// Each button represents one pager item. It keeps the item object and draws its text in a
        /// label stretched over the button's bounds. The background and label colour are chosen by
        /// control state, and the last colour option, which names no state, serves as the default.
        /// </summary>
        protected sealed class ProgramItemButton : GuiKit.Composited.Button
        {
            private GuiKit.Composited.Label label;
            private ProgramListBase list;
            private object item;

            public ProgramItemButton(ProgramListBase owner)
                : base(string.Empty)
            {
                this.list = owner;
                this.label = new Label()
                {
                    Gravity = Gravity.Left | Gravity.CenterVertical,
                    Interactive = false
                };

                // UpdateFont reads the owner's fonts, so the owner has to be assigned before this
                // call.
                this.SubViews.Add(this.label);
                this.UpdateFont();
                this.Background = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
                {
                    new StyleSelector<IDrawable>.Option(ControlState.Pressed, GuiTheme.ButtonDrawable),
                    new StyleSelector<IDrawable>.Option(ControlState.Editing, GuiTheme.InputImage),
                    new StyleSelector<IDrawable>.Option(ControlState.Selected, GuiTheme.PanelImage)
                });

                this.label.TextColor = new SelectColor(new StyleSelector<Color>.Option[]
                {
                    new StyleSelector<Color>.Option(ControlState.Pressed, GuiTheme.BackdropColor),
                    new StyleSelector<Color>.Option(ControlState.Editing, GuiTheme.BackdropColor),
                    new StyleSelector<Color>.Option(ControlState.Selected, GuiTheme.SuccessColor),
                    new StyleSelector<Color>.Option(GuiTheme.WarningColor)
                });
            }

            /// <summary>
            /// The stored item object, not the displayed text, is handed to the owner for
            /// activation.
            /// </summary>
            public override void OnClick()
            {
                this.list.ActivateItem(this.item);
                base.OnClick();
            }

            public void SetItem(string text, object newItem)
            {
                this.label.Text = text;
                this.item = newItem;
                this.UpdateFont();
            }

            public override void LayoutSubviews()
            {
                base.LayoutSubviews();
                this.label.Frame = this.Bounds;
            }

            /// <summary>
            /// Selected items use the primary font and all others use the smaller secondary font,
            /// so the current entry stands out in size.
            /// </summary>
            private void UpdateFont()
            {
                this.label.Font = this.StateSelected ? this.list.PrimaryFont : this.list.SecondaryFont;
            }

            /// <summary>
            /// The new state is copied to the label so its colour selector follows. The font is
            /// then refreshed because the selected state may have changed.
            /// </summary>
            protected override void OnControlStateChanged(ControlState state)
            {
                base.OnControlStateChanged(state);
                this.label.ControlState = this.ControlState;
                this.UpdateFont();
            }

            /// <summary>
            /// Focus presence is mirrored into the focused state, so focus styling follows focus.
            /// </summary>
            public override void OnFocusPresenceChanged()
            {
                this.StateFocused = this.FocusPresence != Presence.None;
                base.OnFocusPresenceChanged();
            }
        }
    }

    /// <summary>
    /// This pager reads the states of the host's current song and rebinds whenever the host
    /// switches document. Each handler that reads the song checks it for null first.
    /// </summary>
    private sealed class StateList : ProgramListBase, HorizontalPager.IPagerDataSource
    {
        private SongProject song;
        private bool showNumbers;

        public StateList()
        {
            this.SetItemSpacing(10.0);
            // This replaces the base default of 18 with 16 for the state pager.
            this.SetFontSize(16.0);
            this.AttachSong(HostController.GetInstance().GetCurrentSong());
            HostController.GetInstance().AddDocumentSwitchedHandler(this.OnDocumentSwitched);
            this.SetDataSource(this);
        }

        /// <summary>
        /// The song is rebound in the same way as the set list: handlers come off the old song and
        /// go onto the new one, then the items are reloaded and the selection is synced.
        /// </summary>
        private void AttachSong(SongProject newSong)
        {
            if (this.song != null)
            {
                this.song.UnsubscribeStateAdded(this.OnStateAdded);
                this.song.UnsubscribeStateRemoved(this.OnStateRemoved);
                this.song.UnsubscribeContentsChanged(this.OnContentsChanged);
                this.song.UnsubscribeStateMoved(this.OnStateMoved);
                this.song.UnsubscribeStateChanged(this.OnStateChanged);
                this.song.UnsubscribeCurrentStateChanged(this.OnCurrentStateChanged);
            }

            this.song = newSong;
            if (this.song != null)
            {
                this.song.SubscribeStateAdded(this.OnStateAdded);
                this.song.SubscribeStateRemoved(this.OnStateRemoved);
                this.song.SubscribeContentsChanged(this.OnContentsChanged);
                this.song.SubscribeStateMoved(this.OnStateMoved);
                this.song.SubscribeStateChanged(this.OnStateChanged);
                this.song.SubscribeCurrentStateChanged(this.OnCurrentStateChanged);
            }

            this.ReloadItems();
            this.OnCurrentStateChanged(null);
        }

        private void OnStateAdded(int index, Scene state)
        {
            this.InsertItem(index);
        }

        private void OnStateRemoved(int index, Scene state)
        {
            this.RemoveItem(index);
        }

        private void OnContentsChanged()
        {
            this.ReloadItems();
            if (this.song != null)
            {
                this.SetSelectedIndex(this.song.GetStates().IndexOf(this.song.GetCurrentState()));
            }
        }

        private void OnStateMoved(int fromIndex, int toIndex)
        {
            // A move reloads every item and then reapplies the selection from the current state.
            this.ReloadItems();
            if (this.song != null)
            {
                this.SetSelectedIndex(this.song.GetStates().IndexOf(this.song.GetCurrentState()));
            }
        }

        private void OnStateChanged(int index, Scene state)
        {
            // A changed state refreshes only its own page and leaves the selection as it is.
            this.RefreshItem(index);
        }

        private void OnCurrentStateChanged(Scene state)
        {
            if (this.song != null)
            {
                this.SetSelectedIndex(this.song.GetStates().IndexOf(this.song.GetCurrentState()));
            }
        }

        public int GetCount()
        {
            if (this.song != null)
            {
                return this.song.GetStates().Count;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// No exception is thrown when there is no song or the index falls outside 0..Count-1. The
        /// case is logged and null is returned, which makes GetItemText yield an empty string and
        /// ActivateItem ignore the click.
        /// </summary>
        public override object GetItem(int index)
        {
            if (this.song == null)
            {
                DebugLog.Info(StringTable2.cca(-1952171715));
                return null;
            }

            if (index < 0 || index >= this.song.GetStates().Count)
            {
                DebugLog.Info(StringTable2.cca(-1952171570), new object[] { index, this.song.GetStates().Count });
                return null;
            }

            return this.song.GetStates()[index];
        }

        public override string GetItemText(object item)
        {
            Scene state = item as Scene;
            if (state == null)
            {
                return string.Empty;
            }

            if (this.showNumbers == true)
            {
                return string.Format(StringTable2.cca(-1952078601), ProgramNumberConverter.FormatProgramNumber(state.GetBankedProgramNumber()), state.GetName());
            }
            else
            {
                return state.GetName();
            }
        }

        public override void ActivateItem(object item)
        {
            Scene state = item as Scene;
            // Only a state still present in the current song's list is activated, so a button
            // holding a state from a replaced song does nothing.
            if (state != null && this.song != null && this.song.GetStates().Contains(state))
            {
                this.song.ActivateState(state, false, true);
            }
        }

        public bool GetShowNumbers()
        {
            return this.showNumbers;
        }

        public void SetShowNumbers(bool show)
        {
            this.showNumbers = show;
            this.ReloadItems();
        }

        private void OnDocumentSwitched(SongProject previous)
        {
            this.AttachSong(HostController.GetInstance().GetCurrentSong());
        }
    }

    /// <summary>
    /// A new menu and handler are built each time the menu opens. The target is the clicked pager,
    /// or an enclosing pager found through SuperviewOfType. When neither exists the target stays
    /// null and both font-size items are disabled.
    /// </summary>
    public override void OnContextMenu(GuiKit.PointerKind pointerKind, GuiKit.Composited.View view, GuiKit.Vector? position)
    {
        ProgramListMenuHandler handler = new ProgramListMenuHandler();
        handler.owner = this;
        handler.target = view as ProgramListBase;
        if (handler.target == null)
        {
            handler.target = view.SuperviewOfType<ProgramListBase>();
        }

        GuiKit.Menu menu = new GuiKit.Menu((string)null);
        menu.InitItems = new GuiKit.MenuBase[]
        {
            new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952170338)), null)
            {
                Clicked = handler.ToggleStateList,
                Checked = this.stateList.Gone == false
            },
            new MenuSeparator(),
            new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952170361)), null)
            {
                Clicked = handler.ToggleSongNumbers,
                Checked = this.ShowSongProgramNumbers
            },
            new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952170329)), null)
            {
                Clicked = handler.ToggleStateNumbers,
                Checked = this.ShowStateProgramNumbers
            },
            new MenuSeparator(),
            new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952170170)), null)
            {
                Enabled = handler.target != null,
                Clicked = handler.IncreaseFontSize,
            },
            new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952170143)), null)
            {
                Enabled = handler.target != null,
                Clicked = handler.DecreaseFontSize,
            },
        };

        // The target pager is focused before the menu appears if it does not already hold focus.
        if (handler.target != null && handler.target.FocusPresence == Presence.None)
        {
            handler.target.TakeFocus();
        }

        // Without a pointer position, the menu opens at (5, 5).
        this.TrackPopupMenu(menu, position ?? new Vector(5, 5), pointerKind);
    }

    /// <summary>
    /// The handler keeps the owner and target captured when the menu opened, so each click callback
    /// acts on that pager.
    /// </summary>
    private sealed class ProgramListMenuHandler
    {
        public ProgramListView owner;
        public ProgramListBase target;

        public void ToggleStateList(GuiKit.MenuItem item)
        {
            // This toggles Gone directly, which has the same effect as SetStateListShown.
            this.owner.stateList.Gone = !this.owner.stateList.Gone;
        }

        public void ToggleSongNumbers(GuiKit.MenuItem item)
        {
            this.owner.ShowSongProgramNumbers = !this.owner.ShowSongProgramNumbers;
        }

        public void ToggleStateNumbers(GuiKit.MenuItem item)
        {
            this.owner.ShowStateProgramNumbers = !this.owner.ShowStateProgramNumbers;
        }

        public void IncreaseFontSize(GuiKit.MenuItem item)
        {
            // The menu disables this item and DecreaseFontSize when target is null.
            var list = this.target;
            var size = list.GetFontSize();
            list.SetFontSize(size + 1);
        }

        public void DecreaseFontSize(GuiKit.MenuItem item)
        {
            var list = this.target;
            var size = list.GetFontSize();
            list.SetFontSize(size - 1);
        }
    }
}

/// <summary>
/// A checkable menu item for one auto-scroll behaviour. It is checked when the settings already use
/// that behaviour at construction time, and clicking it stores the behaviour in the settings.
/// </summary>
public sealed class AutoScrollMenuItem : GuiKit.MenuItem
{
    private AutoScrollSettings settings;
    private AutoScrollBehaviour behaviour;

    public AutoScrollMenuItem(AutoScrollSettings autoScrollSettings, AutoScrollBehaviour autoScrollBehaviour)
        : base(string.Empty, null)
    {
        // Each listed behaviour gets a localized title. Any other value keeps the empty title
        // passed to the base constructor.
        switch (autoScrollBehaviour)
        {
            case AutoScrollBehaviour.NearMiddle:
                this.Title = Localizer.Localize(StringTable2.cca(-1952062712));
                break;
            case AutoScrollBehaviour.NearTop:
                this.Title = Localizer.Localize(StringTable2.cca(-1952062687));
                break;
            case AutoScrollBehaviour.AwayFromEdges:
                this.Title = Localizer.Localize(StringTable2.cca(-1952062467));
                break;
            case AutoScrollBehaviour.Visible:
                this.Title = Localizer.Localize(StringTable2.cca(-1952062575));
                break;
        }

        this.Checked = autoScrollSettings.GetAutoScrollBehaviour() == autoScrollBehaviour;
        this.settings = autoScrollSettings;
        this.behaviour = autoScrollBehaviour;
    }

    protected override void OnClicked()
    {
        this.settings.SetAutoScrollBehaviour(this.behaviour);
    }
}
