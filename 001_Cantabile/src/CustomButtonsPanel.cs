/*
 * Builds a horizontal strip of user-defined buttons followed by five fixed areas: transpose, tap
 * tempo, song, song state and continue. It also persists the strip's layout. The constructor
 * builds the view tree, adds seven default buttons and registers the panel for persistence. It
 * also subscribes to the shell's tempo-flash controller, so the tap button's background follows
 * the flash state. The Configurable properties expose the button list and each area's visibility
 * and width. The popup handlers read the current set list or song when opened and check it again
 * before acting on a choice. The nested CustomButton turns clicks, presses or slider moves into
 * MIDI controller messages or a shell command.
 */
using System;
using System.Collections.Generic;
using GuiKit;
using GuiKit.Composited;
using Cantabile;
using Cantabile.Core;
using System.Linq;

/// <summary>
/// Its subviews are, left to right, the splitter holding the custom buttons and then the five fixed
/// areas in the order they appear in InitSubViews.
/// </summary>
public sealed class CustomButtonsPanel : Splitter
{
    /// <summary>
    /// Fields are assigned inside the InitSubViews initializer, so buttonsSplitter and tickButton
    /// exist before the default buttons are added and before the flash handler is subscribed.
    /// </summary>
    public CustomButtonsPanel() : base(Orientation.Horizontal)
    {
        this.AutomationGroup = true;
        this.AutomationId = StringTable2.cca(-1952078488);
        // Both flash drawables are built once here and swapped onto the tap button by
        // OnUpdateTickLabel, rather than being created on every flash.
        tickFlashDrawable = new NineSliceImage(StringTable2.cca(-1952078572), new EdgeInsets(3), 1f);
        tickLastFlashDrawable = new NineSliceImage(StringTable2.cca(-1952078548), new EdgeInsets(3), 1f);
        // The panel starts hidden; the height is then held between 72 and 240.
        this.Gone = true;
        this.Width = -1;
        this.Height = 72;
        this.MinHeight = 72;
        this.MaxHeight = 240;
        this.Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true);

        // TrackPopup calls OnTransposeClicked; when no song is loaded that handler returns false
        // and shows nothing.
        transposeLabel = new LocalizedButton(null)
        {
            Width = -1, Height = -1, Gravity = Gravity.Center, Font = GuiTheme.TitleFont,
            TextColor = new SelectColor(GuiTheme.ShadowTintColor, GuiTheme.CheckmarkColor, null, null, null),
            TakesFocus = false,
            TrackPopup = OnTransposeClicked,
            Tag = new IndexSelection(TransposeController.displayName, new int[] { 8 }),
        };
        transposeLabel.SetKey(StringTable2.cca(-1952078403));

        var tempoCaption = new BoundLabel(null) { Width = -1, TextColor = GuiTheme.SuccessColor, Font = GuiTheme.SmallFont, Gravity = Gravity.Center };
        tempoCaption.SetText(StringTable2.cca(-1952077200));

        var songCaption = new BoundLabel(null) { Width = -1, TextColor = GuiTheme.SuccessColor, Font = GuiTheme.SmallFont, Gravity = Gravity.Center };
        songCaption.SetText(Localizer.Localize(StringTable2.cca(-1952077075)));

        // Clicking this label opens the set-list popup built by OnSongNoteClicked, anchored to
        // this label.
        songNoteLabel = new LocalizedButton(null)
        {
            Width = -1, Height = -1, Gravity = Gravity.Center, Font = GuiTheme.TitleFont,
            TextColor = new SelectColor(GuiTheme.ShadowTintColor, GuiTheme.CheckmarkColor, null, null, null),
            TakesFocus = false,
            TrackPopup = OnSongNoteClicked,
            Tag = new IndexSelection(StringTable2.cca(-1952057679), new int[] { 18, 19, 16, 17 }),
        };
        songNoteLabel.SetKey(StringTable2.cca(-1952076938));

        // Clicking this label opens the song-state popup built by OnSongControllerClicked,
        // anchored to this label.
        songControllerLabel = new LocalizedButton(null)
        {
            Width = -1, Height = -1, Gravity = Gravity.Center, Font = GuiTheme.TitleFont,
            TextColor = new SelectColor(GuiTheme.ShadowTintColor, GuiTheme.CheckmarkColor, null, null, null),
            TakesFocus = false,
            TrackPopup = OnSongControllerClicked,
            Tag = new IndexSelection(ProjectPanel.tabKey, new int[] { 16, 17, 6, 7 }),
        };
        songControllerLabel.SetKey(StringTable2.cca(-1952076889));

        var continueCaption = new BoundLabel(null) { Width = -1, TextColor = GuiTheme.SuccessColor, Font = GuiTheme.SmallFont, Gravity = Gravity.Center };
        continueCaption.SetText(StringTable2.cca(-1952083314));

        // The assignment expressions inside this array store each area in its field. The
        // Configurable properties and the context menu later toggle and resize the areas through
        // those fields.
        this.InitSubViews = new View[] {
            buttonsSplitter = new Splitter(Orientation.Horizontal) {
                Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true)
            },
            transposeArea = new FrameLayout() {
                RenderMode = RenderMode.Buffered,
                Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true),
                MinWidth = 160, Width = 160, Height = -1,
                Padding = new EdgeInsets(3),
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952078396)), Localizer.Localize(StringTable2.cca(-1952078355))),
                InitSubViews = new View[] {
                    new LinearLayout(Orientation.Vertical) {
                        Spacing = 3,
                        InitSubViews = new View[] {
                            new Label() { Width = -1, Text = Localizer.Localize(StringTable2.cca(-1952065429)), TextColor = GuiTheme.SuccessColor, Font = GuiTheme.SmallFont, Gravity = Gravity.Center },
                            new LinearLayout(Orientation.Horizontal) {
                                Background = GuiTheme.PanelImage,
                                InitSubViews = new View[] {
                                    new Button(string.Empty) {
                                        // The two buttons flanking transposeLabel dispatch named
                                        // shell commands rather than changing Transpose directly;
                                        // only the middle label opens the picker.
                                        Text = StringTable2.cca(-1952062836),
                                        TextColor = new SelectColor(GuiTheme.ShadowTintColor, GuiTheme.CheckmarkColor, null, null, null),
                                        Font = GuiTheme.TitleFont, Gravity = Gravity.Center,
                                        Width = 44, Height = -1, TakesFocus = false,
                                        Click = () => AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952078029), null),
                                        Tag = new IndexSelection(TransposeController.displayName, new int[] { 3 }),
                                    },
                                    transposeLabel,
                                    new Button(string.Empty) {
                                        Text = StringTable2.cca(-1952078418),
                                        TextColor = new SelectColor(GuiTheme.ShadowTintColor, GuiTheme.CheckmarkColor, null, null, null),
                                        Font = GuiTheme.TitleFont, Gravity = Gravity.Center,
                                        Width = 44, Height = -1, TakesFocus = false,
                                        Click = () => AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952078071), null),
                                        Tag = new IndexSelection(TransposeController.displayName, new int[] { 2 }),
                                    },
                                }
                            }
                        }
                    }
                }
            },
            tempoArea = new FrameLayout() {
                RenderMode = RenderMode.Buffered,
                Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true),
                MinWidth = 70, Width = 100, Height = -1,
                Padding = new EdgeInsets(3),
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952062192)), Localizer.Localize(StringTable2.cca(-1952078426))),
                InitSubViews = new View[] {
                    new LinearLayout(Orientation.Vertical) {
                        // The tap button sends taps through OnTick, and its background is replaced
                        // on each flash-state change by OnUpdateTickLabel.
                        Spacing = 3,
                        InitSubViews = new View[] {
                            tempoCaption,
                            tickButton = new Button(string.Empty) {
                                Background = new SelectDrawable(GuiTheme.PanelImage, GuiTheme.ButtonDrawable, null, null, null, null, null, null, null),
                                Image = new SelectDrawable(
                                    new ImageDrawable(StringTable2.cca(-1952077299), Gravity.Center),
                                    new ImageDrawable(StringTable2.cca(-1952077299), Gravity.Center),
                                    null, null, null, null, null, null, null),
                                Width = -1, Height = -1, TakesFocus = false,
                                Click = OnTick,
                                Tag = new IndexSelection(StringTable2.cca(-1952061420), new int[] { 11, 17, 18 }),
                            },
                        }
                    }
                }
            },
            songArea = new FrameLayout() {
                RenderMode = RenderMode.Buffered,
                Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true),
                MinWidth = 140, Width = 200, Height = -1,
                Padding = new EdgeInsets(3),
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952077272)), Localizer.Localize(StringTable2.cca(-1952077100))),
                InitSubViews = new View[] {
                    new LinearLayout(Orientation.Vertical) {
                        // The arrow buttons on either side of songNoteLabel step through the set
                        // list by dispatching named commands.
                        Spacing = 3,
                        InitSubViews = new View[] {
                            songCaption,
                            new LinearLayout(Orientation.Horizontal) {
                                Background = GuiTheme.PanelImage,
                                InitSubViews = new View[] {
                                    new Button(string.Empty) {
                                        Image = new SelectDrawable(
                                            new ImageDrawable(StringTable2.cca(-1952077180), Gravity.Center),
                                            new ImageDrawable(StringTable2.cca(-1952077149), Gravity.Center),
                                            null, null, null, null, null, null, null),
                                        Width = 44, Height = -1, TakesFocus = false,
                                        Click = () => AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952082693), null),
                                        Tag = new IndexSelection(StringTable2.cca(-1952057679), new int[] { 6, 7 }),
                                    },
                                    songNoteLabel,
                                    new Button(string.Empty) {
                                        Image = new SelectDrawable(
                                            new ImageDrawable(StringTable2.cca(-1952076956), Gravity.Center),
                                            new ImageDrawable(StringTable2.cca(-1952077053), Gravity.Center),
                                            null, null, null, null, null, null, null),
                                        Width = 44, Height = -1, TakesFocus = false,
                                        Click = () => AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952082734), null),
                                        Tag = new IndexSelection(StringTable2.cca(-1952057679), new int[] { 4, 5 }),
                                    },
                                }
                            }
                        }
                    }
                }
            },
            stateArea = new FrameLayout() {
                RenderMode = RenderMode.Buffered,
                Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true),
                MinWidth = 140, Width = 200, Height = -1,
                Padding = new EdgeInsets(3),
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952076842)), Localizer.Localize(StringTable2.cca(-1952076807))),
                InitSubViews = new View[] {
                    new LinearLayout(Orientation.Vertical) {
                        Spacing = 3,
                        InitSubViews = new View[] {
                            new BoundLabel(Localizer.Localize(StringTable2.cca(-1952076910))) { Width = -1, TextColor = GuiTheme.SuccessColor, Font = GuiTheme.SmallFont, Gravity = Gravity.Center },
                            new LinearLayout(Orientation.Horizontal) {
                                Background = GuiTheme.PanelImage,
                                InitSubViews = new View[] {
                                    new Button(string.Empty) {
                                        // These arrows reuse the song area's image pairs but
                                        // dispatch different commands and carry different tags.
                                        Image = new SelectDrawable(
                                            new ImageDrawable(StringTable2.cca(-1952077180), Gravity.Center),
                                            new ImageDrawable(StringTable2.cca(-1952077149), Gravity.Center),
                                            null, null, null, null, null, null, null),
                                        Width = 44, Height = -1, TakesFocus = false,
                                        Click = () => AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952081813), null),
                                        Tag = new IndexSelection(ProjectPanel.tabKey, new int[] { 11, 10 }),
                                    },
                                    songControllerLabel,
                                    new Button(string.Empty) {
                                        Image = new SelectDrawable(
                                            new ImageDrawable(StringTable2.cca(-1952076956), Gravity.Center),
                                            new ImageDrawable(StringTable2.cca(-1952077053), Gravity.Center),
                                            null, null, null, null, null, null, null),
                                        Width = 44, Height = -1, TakesFocus = false,
                                        Click = () => AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952081850), null),
                                        Tag = new IndexSelection(ProjectPanel.tabKey, new int[] { 9, 8 }),
                                    },
                                }
                            }
                        }
                    }
                }
            },
            continueArea = new FrameLayout() {
                RenderMode = RenderMode.Buffered,
                Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true),
                MinWidth = 70, Width = 100, Height = -1,
                Padding = new EdgeInsets(3),
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952083314)), Localizer.Localize(StringTable2.cca(-1952077740))),
                InitSubViews = new View[] {
                    new LinearLayout(Orientation.Vertical) {
                        // The continue area holds one full-size button that dispatches a single
                        // named command.
                        Spacing = 3,
                        InitSubViews = new View[] {
                            continueCaption,
                            new Button(string.Empty) {
                                Background = new SelectDrawable(GuiTheme.PanelImage, GuiTheme.ButtonDrawable, null, null, null, null, null, null, null),
                                Image = new SelectDrawable(
                                    new ImageDrawable(StringTable2.cca(-1952077823), Gravity.Center),
                                    new ImageDrawable(StringTable2.cca(-1952077786), Gravity.Center),
                                    null, null, null, null, null, null, null),
                                Width = -1, Height = -1, TakesFocus = false,
                                Click = () => AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952081214), null),
                                Tag = new IndexSelection(StringTable2.cca(-1952057679), new int[] { 13, 12 }),
                            },
                        }
                    }
                }
            },
        };

        // This first default keeps its MIDI defaults: style Button (the first enum member),
        // controller 0 and MidiValueMax 0. A click therefore sends value 0 until the button is
        // edited.
        buttonsSplitter.SubViews.Add(new CustomButton()
        {
            TipText = Localizer.Localize(StringTable2.cca(-1952077569)),
            CaptionText = StringTable2.cca(-1952077584),
            Width = 70,
        });

        // Six momentary defaults follow, with captions formatted with i + 1, giving 1 through 6.
        for (int i = 0; i < 6; i++)
        {
            buttonsSplitter.SubViews.Add(new CustomButton()
            {
                TipText = Localizer.Localize(StringTable2.cca(-1952077598)),
                CaptionText = string.Format(StringTable2.cca(-1952079893), i + 1),
                MidiEventKind = MidiControllerEventKind.Controller,
                InteractionStyle = CustomButtonStyle.MomentaryButton,
                MidiController = i + (i > 3 ? 76 : 16),
                MidiValueMax = 127,
            });
        }
        // The trailing spacer the Buttons setter keeps after loaded buttons is kept after the
        // defaults too; the buttons and areas are saved and restored under the persist key.
        buttonsSplitter.SubViews.Add(new View() { Width = -1 });
        HostController.GetInstance().RegisterPersistedObject(Messages.CustomButtonsPersistKey, this);

        // The tempo-flash controller comes from the shell and serves both tap input (OnTick) and
        // flash notifications.
        tickManager = AppHost.Shell.TempoFlash;
        // tickButton is already assigned above, so OnUpdateTickLabel can set its background from
        // the first notification.
        tickManager.AddStateChanged(OnUpdateTickLabel);
    }

    /// <summary>
    /// Holds the CustomButtons followed by one trailing spacer View. The add, move and reorder
    /// logic in BuildContextMenu counts on that spacer being last.
    /// </summary>
    Splitter buttonsSplitter;
    /// <summary>
    /// Each area below is shown or hidden through its Gone flag, which the visibility properties
    /// and AddVisibilityMenuItem invert.
    /// </summary>
    View transposeArea;
    View tempoArea;
    View songArea;
    View stateArea;
    View continueArea;
    LocalizedButton transposeLabel;
    LocalizedButton songControllerLabel;
    /// <summary>
    /// Nine-slice backgrounds for the two flashing tick states; the off state uses
    /// GuiTheme.PanelImage instead.
    /// </summary>
    IDrawable tickFlashDrawable;
    IDrawable tickLastFlashDrawable;
    TempoFlashController tickManager;

    #region Serialization interface

    /// <summary>
    /// Saved and restored as the ordered list of CustomButtons; the trailing spacer is never part
    /// of the list.
    /// </summary>
    [Configurable("customButtons")]
    List<CustomButton> Buttons
    {
        get
        {
            // OfType skips the spacer, and ToList returns a new list, so changing the returned
            // list does not change the splitter.
            return buttonsSplitter.SubViews.OfType<CustomButton>().ToList();
        }
        set
        {
            // The incoming list replaces the splitter's content, so the spacer that OfType dropped
            // on save has to be re-added. Example: saving 7 buttons plus the spacer yields 7
            // items; restoring them gives 7 buttons and a new spacer.
            buttonsSplitter.InitSubViews = value;
            buttonsSplitter.SubViews.Add(new View() { Width = -1 });
            // Relayout is requested because the set of children has changed all at once.
            buttonsSplitter.OnLayoutChanged();
        }
    }

    /// <summary>
    /// Each area's *Visible property is the inverse of that area's Gone flag, so a hidden area is
    /// saved as false.
    /// </summary>
    [Configurable("transposeVisible")]
    bool TransposeVisible
    {
        get { return !transposeArea.Gone; }
        set { transposeArea.Gone = !value; }
    }

    /// <summary>
    /// Each area's *Width property passes straight through to the area's Width, so a width the user
    /// sets on the splitter is saved and restored.
    /// </summary>
    [Configurable("transposeWidth")]
    double TransposeWidth
    {
        get { return transposeArea.Width; }
        set { transposeArea.Width = value; }
    }

    [Configurable("tempoVisible")]
    bool TempoVisible
    {
        get { return !tempoArea.Gone; }
        set { tempoArea.Gone = !value; }
    }

    [Configurable("tempoWidth")]
    double TempoWidth
    {
        get { return tempoArea.Width; }
        set { tempoArea.Width = value; }
    }

    [Configurable("songVisible")]
    bool SongVisible
    {
        get { return !songArea.Gone; }
        set { songArea.Gone = !value; }
    }

    [Configurable("songWidth")]
    double SongWidth
    {
        get { return songArea.Width; }
        set { songArea.Width = value; }
    }

    [Configurable("stateVisible")]
    bool StateVisible
    {
        get { return !stateArea.Gone; }
        set { stateArea.Gone = !value; }
    }

    [Configurable("stateWidth")]
    double StateWidth
    {
        get { return stateArea.Width; }
        set { stateArea.Width = value; }
    }

    [Configurable("continueButtonVisible")]
    bool ContinueButtonVisible
    {
        get { return !continueArea.Gone; }
        set { continueArea.Gone = !value; }
    }

    /// <summary>
    /// Saved under continueButtonWidth; reads and writes continueArea's Width like the other width
    /// properties.
    /// </summary>
    [Configurable("continueButtonWidth")]
    double ConditionButtonWidth
    {
        get { return continueArea.Width; }
        set { continueArea.Width = value;  }
    }
    #endregion

    // Song section

    LocalizedButton songNoteLabel;

    /// <summary>
    /// Returns false, and shows nothing, when there is no current set list or it is empty.
    /// Otherwise it lists every set-list item, songs and headings alike, with the current item
    /// preselected, anchored to songNoteLabel.
    /// </summary>
    bool OnSongNoteClicked()
    {
        // Find current set list
        var ss = HostController.GetInstance().GetCurrentSetList();
        if (ss == null || ss.GetSongs().Count == 0)
            return false;

        // Show songs popup
        var popup = new PopupListSelector<ColoredItemBase>();
        // A song shows "number: name" when the formatted program number is not blank, otherwise
        // just its name. A heading shows "# " plus its title, and any other item type shows an
        // empty string.
        popup.SetItemText((ColoredItemBase o) =>
        {
            var sn = o as SongEntry;
            if (sn != null)
            {
                string t = ProgramNumberConverter.FormatProgramNumber(sn.GetBankedProgramNumber());
                if (!String.IsNullOrWhiteSpace(t))
                    return $"{t}: {sn.GetSongName()}";
                return sn.GetSongName();
            }

            var heading = o as TitledSetting;
            if (heading != null)
                return $"# {heading.Title}";

            return String.Empty;
        });

        popup.SetItemAction((ColoredItemBase o) =>
        {
            // Check still the current set list
            var current = HostController.GetInstance().GetCurrentSetList();
            // ss was captured when the popup opened; if the current set list has changed since
            // then, the choice is ignored.
            if (current != ss)
                return;

            // Find next song
            var sn = o as SongEntry;
            // Choosing a heading selects the first SongEntry after it. Example: for items
            // [heading, song A], picking the heading selects song A. If no song follows, nothing
            // changes.
            if (sn == null)
            {
                // If the chosen item is no longer in the list, IndexOf gives -1 and the scan
                // starts at index 0.
                for (int i=ss.GetSongs().IndexOf(o)+1; i < ss.GetSongs().Count; i++)
                {
                    sn = ss.GetSongs()[i] as SongEntry;
                    if (sn != null)
                        break;
                }
            }

            if (sn!=null)
                ss.TrySetCurrent(ItemActionKind.UserSelected, sn, StringTable2.cca(-1952057536));
        });

        popup.AddItems(ss.GetSongs());
        popup.SelectItem(ss.GetCurrent());
        popup.SetFilterText(Localizer.Localize(StringTable2.cca(-1952077679)));
        popup.ShowPopup(songNoteLabel, Gravity.TopLeft);
        return true;
    }

    /// <summary>
    /// Returns false when there is no current song or it has no states. Otherwise it lists the
    /// song's states with the current state preselected.
    /// </summary>
    bool OnSongControllerClicked()
    {
        // Find current song
        var performer = HostController.GetInstance().GetCurrentSong();

        if (performer == null || performer.GetStates().Count == 0)
            return false;

        // Show states popup
        var popup = new PopupListSelector<Scene>();
        // States are labelled like songs: "number: name" when the formatted program number is not
        // blank, otherwise the name alone.
        popup.SetItemText((Scene o) =>
        {
            string t = ProgramNumberConverter.FormatProgramNumber(o.GetBankedProgramNumber());
            if (!String.IsNullOrWhiteSpace(t))
                return $"{t}: {o.GetName()}";
            return o.GetName();
        });

        popup.SetItemAction((Scene o) =>
        {
            // Confirm still the same song
            var p = HostController.GetInstance().GetCurrentSong();
            // A selection made after the current song has changed is dropped, so a state from the
            // old song is never applied to a new one.
            if (p != performer)
                return;

            // The state change is flagged as coming from the user interface.
            performer.ChangeState(o, MakeCurrentFlags.UserInterface);
        });
        popup.AddItems(performer.GetStates());
        popup.SelectItem(performer.GetCurrentState());
        popup.SetFilterText(Localizer.Localize(StringTable2.cca(-1952077693)));
        popup.ShowPopup(songControllerLabel, Gravity.TopLeft);
        return true;
    }

    Button tickButton;

    /// <summary>
    /// Each press is handed to the flash controller as a tap; the tempo it derives comes back
    /// through the flash-state notifications.
    /// </summary>
    void OnTick()
    {
        tickManager.ApplyTapTempo();
    }

    /// <summary>
    /// Maps the controller's flash state onto the tap button's background. A state other than the
    /// three handled here leaves the background unchanged.
    /// </summary>
    void OnUpdateTickLabel()
    {
        switch (tickManager.GetFlashState())
        {
            case TempoFlashController.FlashState.Off:
            {
                tickButton.Background = GuiTheme.PanelImage;
                return;
            }

            case TempoFlashController.FlashState.Tick:
            {
                tickButton.Background = tickFlashDrawable;
                return;
            }

            case TempoFlashController.FlashState.TickLast:
            {
                tickButton.Background = tickLastFlashDrawable;
                return;
            }
        }
    }

    /// <summary>
    /// Returns false when there is no current song. Otherwise it offers semitone offsets from +12
    /// down to -12, with the first entry point's current Transpose preselected.
    /// </summary>
    bool OnTransposeClicked()
    {
        // Find active
        var performer = HostController.GetInstance().GetCurrentSong();
        if (performer == null)
            return false;

        // Show popup
        var popup = new PopupListSelector<int>();
        popup.SetItemText((int a) => { return IntervalFormatter.FormatOffset(a, StringTable2.cca(-1952078696)); });
        // The current song is read again at selection time rather than using the captured
        // performer, so the offset goes to whichever song is current when the item is picked.
        popup.SetItemAction((int a) =>
        {
            if (HostController.GetInstance().GetCurrentSong() != null)
                HostController.GetInstance().GetCurrentSong().GetFirstEntryPoint().Transpose = a;
        });
        // Range(-12, 25) yields -12..12, that is 25 values; Reverse puts +12 at the top and -12 at
        // the bottom.
        popup.AddItems(Enumerable.Range(-12, 25).Reverse());
        popup.SelectItem(performer.GetFirstEntryPoint().Transpose);
        popup.SetFilterText(Localizer.Localize(StringTable2.cca(-1952077651)));
        popup.ShowPopup(transposeLabel, Gravity.TopLeft);
        return true;
    }

    /// <summary>
    /// item is the enclosing CustomButton of the clicked view, or null when none is found. A null
    /// item yields the panel-level menu. The menu opens at (10, 10) when no pointer location is
    /// supplied.
    /// </summary>
    public override void OnContextMenu(PointerKind inputKind, View sender, Vector? location)
    {
        var item = sender.SuperviewOfType<CustomButton>();

        var menu = BuildContextMenu(item);
        this.TrackPopupMenu(menu, location.HasValue ? location.Value : new Vector(10,10), inputKind);
        menu.Dispose();
    }

    /// <summary>
    /// A button's menu has an edit item, a command item, Add, Remove and the two move items. Every
    /// menu ends with the five area toggles, and the panel-level menu adds a plugins item.
    /// </summary>
    Menu BuildContextMenu(CustomButton item)
    {
        // Create the menu
        Menu menu = new Menu(null);

        if (item != null)
        {
            menu.Items.Add(new MenuItem(Localizer.Localize(StringTable2.cca(-1952077478)), null)
            {
                Clicked = (mi) =>
                {
                    item.ShowEditor();
                }
            });

            menu.Items.Add(new CommandMenuItem(item, null, false, null));
            menu.Items.Add(new MenuSeparator());
        }

        // structural
        menu.Items.Add(new MenuItem(Localizer.Localize(StringTable2.cca(-1952077498)), null)
        {
            Clicked = (mi) =>
            {
                // The new button is added only if the editor returns true; cancelling discards it.
                var copy = new CustomButton();
                if (copy.ShowEditor())
                {
                    // Inserting at Count - 1 places the new button before the trailing spacer.
                    // Example: with 7 buttons plus the spacer, Count is 8 and the button goes to
                    // index 7.
                    buttonsSplitter.SubViews.Insert(buttonsSplitter.SubViews.Count-1, copy);
                }
            },
        });

        if (item != null)
        {
            menu.Items.Add(new MenuItem(Localizer.Localize(StringTable2.cca(-1952077459)), null)
            {
                Clicked = (mi) =>
                {
                    // Only the button itself is removed; the spacer stays last.
                    buttonsSplitter.SubViews.Remove(item);
                }
            });
            menu.Items.Add(new MenuSeparator());
            menu.Items.Add(new MenuItem(Localizer.Localize(StringTable2.cca(-1952077547)), null)
            {
                // Enabled is computed when the menu is built, so it reflects positions at that
                // moment.
                Enabled = buttonsSplitter.SubViews.IndexOf(item) > 0,
                Clicked = (mi) =>
                {
                    var pos = buttonsSplitter.SubViews.IndexOf(item);
                    buttonsSplitter.SubViews.RemoveAt(pos);
                    // Removing and then inserting at pos - 1 swaps the item with its left
                    // neighbour. Example: pos 3 moves to index 2.
                    buttonsSplitter.SubViews.Insert(pos - 1, item);
                }
            });
            menu.Items.Add(new MenuItem(Localizer.Localize(StringTable2.cca(-1952077564)), null)
            {
                // Count - 2 is the last button's index because the spacer holds Count - 1. With 7
                // buttons (Count 8), indices 0..5 can move right and index 6 cannot.
                Enabled = buttonsSplitter.SubViews.IndexOf(item) < buttonsSplitter.SubViews.Count - 2,
                Clicked = (mi) =>
                {
                    var pos = buttonsSplitter.SubViews.IndexOf(item);
                    buttonsSplitter.SubViews.RemoveAt(pos);
                    // Moving right from pos to pos + 1 never passes the spacer, because the
                    // enabled check already excludes the last button.
                    buttonsSplitter.SubViews.Insert(pos + 1, item);
                }
            });
        }

        menu.Items.Add(new MenuSeparator());
        AddVisibilityMenuItem(menu, Localizer.Localize(StringTable2.cca(-1952077514)), transposeArea);
        AddVisibilityMenuItem(menu, Localizer.Localize(StringTable2.cca(-1952077535)), tempoArea);
        AddVisibilityMenuItem(menu, Localizer.Localize(StringTable2.cca(-1952077356)), songArea);
        AddVisibilityMenuItem(menu, Localizer.Localize(StringTable2.cca(-1952077373)), stateArea);
        AddVisibilityMenuItem(menu, Localizer.Localize(StringTable2.cca(-1952077330)), continueArea);

        // The plugins entry appears only in the panel-level menu, not when the menu was opened on
        // a button.
        if (item == null)
        {
            menu.Items.Add(new MenuSeparator());
            menu.Items.Add(new PluginsMenuItem());
        }

        return menu;
    }

    /// <summary>
    /// The check mark shows visibility when the menu is built. A click flips the area's Gone flag,
    /// the same flag the *Visible properties save.
    /// </summary>
    void AddVisibilityMenuItem(Menu menu, string label, View area)
    {
        menu.Items.Add(new MenuItem(label, null)
        {
            Checked = !area.Gone,
            Clicked = (mi) => { 
                area.Gone = !area.Gone;
            }
        });
    }

    /// <summary>
    /// Turns control-state changes into separate press and release callbacks, which a plain Click
    /// does not provide.
    /// </summary>
    private sealed class PressAwareButton : LocalizedButton
    {
        public PressAwareButton() : base(null)
        {
        }

        /// <summary>
        /// The last pressed state seen; it keeps repeated notifications with an unchanged pressed
        /// state from firing a callback twice.
        /// </summary>
        bool wasPressed;
        /// <summary>
        /// Both callbacks are invoked without a null check, so they must be assigned before the
        /// first state change; CustomButton sets both in its initializer.
        /// </summary>
        public Action onPressed;
        public Action onReleased;

        protected override void OnControlStateChanged(ControlState state)
        {
            base.OnControlStateChanged(state);
            // A callback fires only on a transition: false→true calls onPressed and true→false
            // calls onReleased.
            if (StatePressed != wasPressed)
            {
                if (StatePressed)
                    onPressed();
                else
                    onReleased();
                wasPressed = StatePressed;
            }
        }
    }

    // Custom buttons
    public sealed class CustomButton : FrameLayout, ColorTarget
    {
        /// <summary>
        /// Builds a tip label above a press-aware value button. A ValueSlider sits inside that
        /// button as an overlay, starting hidden and gone until InteractionStyle is set to Slider.
        /// The slider's value and position converters are wired here, before any value is shown.
        /// </summary>
        public CustomButton()
        {
            this.RenderMode = RenderMode.Buffered;
            this.Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true);
            this.MinWidth = 40;
            this.Width = 70;
            this.Height = -1;
            this.Padding = new EdgeInsets(3);
            this.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952078704)), Localizer.Localize(StringTable2.cca(-1952078661)));

            sliderArea = new ValueSlider();
            sliderArea.SetHidden(true);
            sliderArea.Gone = true;
            sliderArea.ValueChanged = OnSliderValueChanged;
            sliderArea.ValueFormatter = SliderValueToText;
            sliderArea.ValueToPosition = SliderValueToFill;
            sliderArea.PositionToValue = SliderFillToValue;
            sliderArea.SetLabel(StringTable2.cca(-1952078515));

            this.InitSubViews = new View[] {
                new LinearLayout(Orientation.Vertical) {
                    Spacing = 3,
                    InitSubViews = new View[] {
                        tipLabel = new BoundLabel(null) { Width = -1, TextColor = GuiTheme.SuccessColor, Font = GuiTheme.SmallFont, Gravity = Gravity.Center },
                        valueButton = new PressAwareButton() {
                            Background = new SelectDrawable(GuiTheme.PanelImage, GuiTheme.ButtonDrawable, null, GuiTheme.InputImage, null, null, null, null, null),
                            TextColor = new SelectColor(GuiTheme.ShadowTintColor, GuiTheme.BackdropColor, null, GuiTheme.BackdropColor, null),
                            Width = -1, Height = -1, TakesFocus = false, 
                            Font = GuiTheme.TitleFont, Gravity = Gravity.Center,
                            InitSubViews = new View[]
                            {
                                sliderArea
                            },
                            Click = OnInteractControllerClick,
                            onPressed = OnInteractControllerValueMouseDown,
                            onReleased = OnInteractControllerValueMouseUp
                        }
                    }
                }
            };
        }

        #region Serialization

        /// <summary>
        /// Re-declared with new so the width is saved per button under "Width"; it passes straight
        /// through to the base Width.
        /// </summary>
        [Configurable("Width")]
        public new double Width
        {
            get { return base.Width; }
            set { base.Width = value; }
        }

        /// <summary>
        /// The tip text lives only in tipLabel, so saving reads back what the label currently
        /// holds.
        /// </summary>
        [Configurable("TipText")]
        public string TipText
        {
            get
            {
                return tipLabel.GetText();
            }
            set
            {
                tipLabel.SetText(value);
            }
        }

        /// <summary>
        /// The caption is stored as the value button's key, not in a separate field.
        /// </summary>
        [Configurable("CaptionText")]
        public string CaptionText
        {
            get
            {
                return valueButton.GetKey();
            }
            set
            {
                valueButton.SetKey(value);
            }
        }

        /// <summary>
        /// When non-null, a click runs this command instead of sending MIDI. A MomentaryButton
        /// still sends MIDI on press and release, because those handlers check only the style.
        /// </summary>
        [Configurable("Command")]
        public string Command
        {
            get;
            set;
        }

        /// <summary>
        /// The kind, channel and controller are passed unchanged to the controller output's Send
        /// call in RaiseMidiEvent.
        /// </summary>
        [Configurable("MidiEventKind")]
        public MidiControllerEventKind MidiEventKind
        {
            get;
            set;
        }

        [Configurable("MidiChannel")]
        public int MidiChannel
        {
            get;
            set;
        }

        [Configurable("MidiController")]
        public int MidiController
        {
            get;
            set;
        }

        /// <summary>
        /// Each set of the minimum or maximum rebuilds the slider tick marks, so they always match
        /// the current range.
        /// </summary>
        [Configurable("MidiValueMin")]
        public int MidiValueMin
        {
            get { return m_MidiValueMin; }
            set { m_MidiValueMin = value; RebuildSliderMarks(); }
        }

        [Configurable("MidiValueMax")]
        public int MidiValueMax
        {
            get { return m_MidiValueMax; }
            set { m_MidiValueMax = value; RebuildSliderMarks(); }
        }

        /// <summary>
        /// Always adds ticks at the minimum and the maximum. A middle tick is added at (max + min)
        /// / 2 + 1 only when the range is not empty; for example, 0..127 gives 63 + 1 = 64.
        /// </summary>
        private void RebuildSliderMarks()
        {
            sliderArea.GetTicks().Clear();
            sliderArea.GetTicks().Add(new ValueSlider.TickMark() { Value = MidiValueMin, Label = m_MidiValueMin.ToString(), IsMajor = true });
            sliderArea.GetTicks().Add(new ValueSlider.TickMark() { Value=MidiValueMax, Label = m_MidiValueMax.ToString(), IsMajor = true });
            if (m_MidiValueMin != m_MidiValueMax)
            {
                int mid = (m_MidiValueMax + m_MidiValueMin)/2 + 1;
                sliderArea.GetTicks().Add(new ValueSlider.TickMark() { Value = mid, Label= mid.ToString(), IsMajor = true });
            }
        }

        #endregion


        #region Button behaviours

        /// <summary>
        /// The MIDI sender is looked up by name on every call. If none is found, the event is
        /// dropped silently.
        /// </summary>
        void RaiseMidiEvent(int value)
        {
            // Find IO
            var engine = HostController.GetInstance().GetAudioEngine();
            var performer = engine.FindMidiSender(Localizer.Localize(StringTable2.cca(-1952078528)));
            if (performer == null)
                return;
    
            // Trigger the event
            performer.GetControllerOutput().Send(null, true, MidiChannel, MidiEventKind, MidiController, value, 0);
        }

        /// <summary>
        /// With no command set, Button sends MidiValueMax on each click and ToggleButton flips its
        /// checked state. MomentaryButton and Slider do nothing on click.
        /// </summary>
        private void OnInteractControllerClick()
        {
            if (Command != null)
            {
                AppHost.Shell.GetCommandDispatcher().ExecuteCommand(Command, null);
            }
            else
            {
                switch (InteractionStyle)
                {
                    case CustomButtonStyle.Button:
                        RaiseMidiEvent(MidiValueMax);
                        break;
                    case CustomButtonStyle.ToggleButton:
                        {
                            // The checked state is flipped first, so the value sent matches the
                            // new state: checked sends MidiValueMax, unchecked sends MidiValueMin.
                            this.valueButton.StateChecked = !this.valueButton.StateChecked;
                            if (valueButton.StateChecked)
                                RaiseMidiEvent(MidiValueMax);
                            else
                                RaiseMidiEvent(MidiValueMin);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Press and release send the maximum and then the minimum, giving a held-down behaviour in
        /// momentary style only.
        /// </summary>
        private void OnInteractControllerValueMouseDown()
        {
            if (InteractionStyle == CustomButtonStyle.MomentaryButton)
                RaiseMidiEvent(MidiValueMax);
        }

        private void OnInteractControllerValueMouseUp()
        {
            if (InteractionStyle == CustomButtonStyle.MomentaryButton)
                RaiseMidiEvent(MidiValueMin);
        }

        /// <summary>
        /// Values are rounded and sent only when they change. Example: 63.6 rounds to 64 and is
        /// sent; a following 64.2 also rounds to 64 and is skipped. The -1 sentinel lets the first
        /// value of 0 or more go through.
        /// </summary>
        private void OnSliderValueChanged(double value)
        {
            int iv = (int)Math.Round(value);
            if (iv == m_SliderValue)
                return;

            m_SliderValue = iv;
            RaiseMidiEvent(iv);
        }

        private string SliderValueToText(double arg)
        {
            return Math.Round(arg).ToString();
        }

        /// <summary>
        /// Converts a value to a fill fraction of the range. Example: with range 0..127, value 64
        /// gives 64 / 127 ≈ 0.504. An empty range returns 0 rather than dividing by zero.
        /// </summary>
        private double SliderValueToFill(double arg)
        {
            if (MidiValueMax == MidiValueMin)
                return 0;

            return (arg - MidiValueMin) / (MidiValueMax - MidiValueMin);
        }

        /// <summary>
        /// Converts a fill fraction back to a whole value. Example: with range 0..127, 0.5 gives 0
        /// + Round(63.5) = 64. An empty range returns the minimum.
        /// </summary>
        private double SliderFillToValue(double arg)
        {
            if (MidiValueMax == MidiValueMin)
                return MidiValueMin;

            return MidiValueMin + Math.Round(arg * (MidiValueMax - MidiValueMin));
        }

        [Configurable("InteractionStyle")]
        public CustomButtonStyle InteractionStyle
        {
            get { return m_Style; }
            set
            {
                m_Style = value;
                // The slider overlay is shown only for the Slider style.
                sliderArea.Gone = !(value == CustomButtonStyle.Slider);
                // Clearing the checked state and the last slider value means a style change never
                // carries an old toggle state over, and the next slider move is always sent.
                this.valueButton.StateChecked = false;
                m_SliderValue = -1;
            }
        }

        [Configurable("color")]
        public BasicColor Color
        {
            get
            {
                return m_Color;
            }
            set
            {
                m_Color = value;
                // BasicColor.Default restores the standard gradient; any other value is used as an
                // index into GuiTheme.ControlStateColors.
                if (value == BasicColor.Default)
                {
                    this.Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true);
                }
                else
                {
                    this.Background = GuiTheme.ControlStateColors[(int)value];
                }
            }
        }

        /// <summary>
        /// The slider overlay's frame is matched to the value button's bounds after every bounds
        /// change, so it keeps covering the button.
        /// </summary>
        protected override void OnBoundsChanged()
        {
            base.OnBoundsChanged();
            sliderArea.Frame = valueButton.Bounds;
        }
        #endregion


        /// <summary>
        /// Opens the modal edit dialog on this button and returns its result; the panel's Add item
        /// inserts a new button only when this returns true.
        /// </summary>
        public bool ShowEditor()
        {
            var dlg = new MidiControlEditDialog(this);
            return dlg.DoModal();
        }


        BoundLabel tipLabel;
        ValueSlider sliderArea;
        LocalizedButton valueButton;
        /// <summary>
        /// -1 means no slider value has been sent since creation or since the last style change.
        /// </summary>
        int m_SliderValue = -1;
        CustomButtonStyle m_Style;
        BasicColor m_Color;
        int m_MidiValueMin;
        int m_MidiValueMax;
    }

    /// <summary>
    /// Button sends the maximum on click, MomentaryButton sends the maximum on press and the
    /// minimum on release, ToggleButton alternates between the two, and Slider sends rounded slider
    /// values.
    /// </summary>
    public enum CustomButtonStyle
    {
        Button,
        MomentaryButton,
        ToggleButton,
        Slider
    }
}
