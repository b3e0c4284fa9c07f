/*
 * A single profiler dialog that shows sampling records from a session, which is either a live
 * SnapshotProxy over the audio core's buffer manager or a profile loaded from disk. SetSession is
 * the central switch: it unhooks and disposes the old session, points the side panel, tree view
 * and timeline at the new one, selects its newest record and refreshes the pause state. The
 * toolbar buttons, shortcut keys and overflow menu all map to command ids that the
 * CommandDispatcher routes to the attribute-tagged methods. Stepping between records freezes a
 * live session. Window placement, column widths and side panel width are restored before showing
 * and saved before hiding.
 */
using System.Collections.Generic;
using System.IO;
using GuiKit;
using GuiKit.Composited;
using System;

public sealed class ProfilerWindow : Dialog
{
    /// <summary>
    /// Holds the single open instance; ShowWindow reuses it, and CloseWindow and OnDidDisappear
    /// clear it.
    /// </summary>
    static ProfilerWindow sm_theWindow;

    /// <summary>
    /// Null while showing a live session; set only after a file has been opened successfully.
    /// </summary>
    string m_savePath;
    /// <summary>
    /// Also serves as the mode flag: a SnapshotProxy means live capture, and any other source is
    /// treated as a fixed loaded profile.
    /// </summary>
    IItemSource m_data;
    PageTreeView m_figuresList;
    FileInfoPanel m_samplerTree;
    TimelineLayout m_perfGraph;
    View m_toolbar;
    Button m_pauseButton;
    Label m_summaryLabel;
    Button m_moreButton;
    Menu m_moreMenu;
    CommandDispatcher m_commandDispatcher;

    public ProfilerWindow()
    {
        // m_savePath is still null here, so the title shows the start-window text.
        UpdateTitle();
        Resizeable = true;

        Content = new LinearLayout(Orientation.Vertical)
        {
            Width = -1,
            Height = -1,
            Background = GuiTheme.DisabledTextColor,
            Spacing = 1,
            InitSubViews = new View[] {
                m_toolbar = new LinearLayout (Orientation.Horizontal)
                {
                    Width = -1,
                    Height = 28,
                    Gravity = Gravity.Top,
                    Background = new Gradient (GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true),
                    Padding = new EdgeInsets (3, 0, 3, 0),
                    InitSubViews = new View[] {
                        m_pauseButton = new Button (string.Empty)
                        {
                            Image = new SelectDrawable (
                                new ImageDrawable ("Icons.Ui.Micro.Stop.png", Gravity.Center),
                                new ImageDrawable (StringTable2.cca(-1952169411), Gravity.Center),
                                null,
                                new ImageDrawable (StringTable2.cca(-1952169272), Gravity.Center),
                                new ImageDrawable (StringTable2.cca(-1952169317), Gravity.Center),
                                null, null, null, null
                                ),
                            Width = 24,
                            Height = 24,
                            Click = () =>
                            {
                                var prof = m_data as SnapshotProxy;
                                // On a loaded profile, pressing this button starts a new live
                                // session; on a live session, it toggles between frozen and
                                // running, which matches TogglePaused.
                                if (prof == null)
                                    ResetSession();
                                else if (prof.IsFrozen())
                                    prof.Unfreeze();
                                else
                                    prof.Freeze();
                            },
                            TakesFocus = false,
                            TooltipInfo = new TooltipInfo ("profilerWindow.paused".Localize(), "profilerWindow.clear".Localize()),
                        },

                        // Divider
                        new View () { Width = 1, Height = 20, Background = new Color (GuiTheme.SuccessColor, 0.2f), MarginLeft = 4, MarginRight = 4 },

                        new Button(string.Empty)
                        {
                            Background = SelectDrawable.NormalPressed(@"Icons.Ui.Micro.DisclosureLeft.Normal.Black.5.png", @"Icons.Ui.Micro.DisclosureLeft.Pressed.Black.15.png"),
                            Width = 24,
                            Height = 24,
                            Click = () => DoMove(-1),
                            TakesFocus = false,
                            TooltipInfo = new TooltipInfo("profilerWindow.previous".Localize(), "profilerWindow.previousTooltip".Localize()),
                        },

                        new Button(string.Empty)
                        {
                            Background = SelectDrawable.NormalPressed(@"Icons.Ui.Micro.DisclosureRight.Normal.Black.5.png", @"Icons.Ui.Micro.DisclosureRight.Pressed.Black.15.png"),
                            Width = 24,
                            Height = 24,
                            Click = () => DoMove(1),
                            TakesFocus = false,
                            TooltipInfo = new TooltipInfo("profilerWindow.next".Localize(), "profilerWindow.nextTooltip".Localize()),
                        },

                        m_summaryLabel = new Label()
                        {
                            Width = -1,
                            Gravity = Gravity.Center,
                            Font = GuiTheme.DefaultFont,
                            TextColor = GuiTheme.SuccessColor,
                        },

                        m_moreButton = new Button(string.Empty)
                        {
                            Background = SelectDrawable.NormalPressed(@"Icons.Ui.Micro.Overflow.Normal.Black.5.png", @"Icons.Ui.Micro.Overflow.Pressed.Black.15.png"),
                            Width = 24,
                            Height = 24,
                            TakesFocus = false,
                            TrackPopup = () =>
                            {
                                // Reads m_moreMenu when the popup opens, which is why the menu can
                                // be built after this layout.
                                m_moreButton.TrackPopupMenu(m_moreMenu, Gravity.BottomLeft, PointerKind.Mouse);
                                return true;
                            },
                        },
                    },
                },
                new Splitter (Orientation.Horizontal)
                {
                    Background = GuiTheme.FocusBorderColor,
                    CanHideResizableView = false,
                    InitSubViews = new View[] {
                        m_samplerTree = new FileInfoPanel() {
                            Width=230,
                            MinWidth=230,
                        },
                        m_figuresList = new PageTreeView(),
                    }
                },
                m_perfGraph = new TimelineLayout(),
            },
        };

        // Menu items carry the same command ids as the shortcut keys below, so both routes reach
        // the same Command methods.
        m_moreMenu = new Menu(null)
        {
            InitItems = new MenuBase[] {
                new MenuItem (StringTable2.cca(-1952168961), "profilerWindow.previousInterval"),
                new MenuSeparator (),
                new MenuItem (StringTable2.cca(-1952169071), "profilerWindow.nextInterval"),
                new MenuItem (StringTable2.cca(-1952169898), "profilerWindow.paused"),
                new MenuSeparator (),
                new MenuItem (StringTable2.cca(-1952110112), "profilerWindow.save"),
                new MenuItem (StringTable2.cca(-1952169983), "profilerWindow.open"),
                new MenuSeparator (),
                new MenuItem (StringTable2.cca(-1952144319).Localize(), "profilerWindow.close"),
            }
        };

        m_commandDispatcher = new CommandDispatcher(this);
        ShortcutKeys = new ShortcutKeys(new ShortcutKey[] {
            new ShortcutKey ("Ctrl+W", "profilerWindow.close"),
            new ShortcutKey ("Ctrl+S", "profilerWindow.save"),
            new ShortcutKey ("Ctrl+O", "profilerWindow.open"),
            new ShortcutKey ("Right", "profilerWindow.nextInterval"),
            new ShortcutKey ("Space", "profilerWindow.paused"),
            new ShortcutKey ("Left", "profilerWindow.previousInterval"),
        });
        ShortcutKeys.UpdateMenu(m_moreMenu, false);
        // Hides the column header of the tree view.
        m_figuresList.GetHeader().Gone = true;
        // Runs last because SetSession uses the timeline, tree view and side panel created above;
        // a live session is the default.
        SetSession(new SnapshotProxy(HostController.GetInstance().GetAudioEngine().GetAudioCore().GetBufferManager()));
        MinimumSize = new Size(800, 460);
    }

    public static void ShowWindow()
    {
        if (sm_theWindow != null)
        {
            // A second request brings the existing window forward instead of opening another.
            sm_theWindow.Activate();
        }
        else
        {
            sm_theWindow = new ProfilerWindow();
            sm_theWindow.Owner = AppHost.Shell;
            sm_theWindow.Show();
        }
    }

    public static void CloseWindow()
    {
        if (sm_theWindow == null)
            return;

        sm_theWindow.Close();
        // Cleared here as well as in OnDidDisappear, so a later ShowWindow builds a fresh window.
        sm_theWindow = null;
    }


    void UpdateTitle()
    {
        // For a loaded file, the name is the file name without its extension, so a path ending in
        // run1.profile shows as run1.
        var name = m_savePath == null ? "profilerWindow.startWindowTitle" : Path.GetFileNameWithoutExtension(m_savePath);
        Title = "profilerWindow.title".Localize() + " - " + name;
    }



    public IItemSource GetSession()
    {
        return m_data;
    }

    public void SetSession(IItemSource data)
    {
        if (m_data != null)
        {
            // The state listener is added only to live sessions, so it is removed only when the
            // old session was a SnapshotProxy.
            var rt = m_data as SnapshotProxy;
            if (rt != null)
                rt.RemoveStateListener(Realtime_Clear);
            m_data.RemoveItemListener(Data_Reset);
            // The window owns each session: the outgoing one is disposed as soon as it is replaced
            // or cleared.
            m_data.Dispose();
        }

        m_data = data;
        // The views are updated even for null, so SetSession(null) empties them before the
        // listeners are skipped.
        m_perfGraph.SetItemSource(data);
        m_figuresList.SetContext(data);
        m_samplerTree.SetSourceModel(data);

        if (m_data != null)
        {
            var rt = m_data as SnapshotProxy;
            if (rt != null)
                rt.AddStateListener(Realtime_Clear);
            m_data.AddItemListener(Data_Reset);

            var n = m_data.GetItems();
            if (n.Count > 0)
            {
                // Starting on the newest record only when one exists keeps Data_Reset from being
                // asked for index -1 on an empty source.
                Data_Reset(n[n.Count - 1]);
            }

            // Syncs the pause button and toolbar colour with whether the new session is live and
            // frozen.
            Realtime_Clear();
        }
    }

    void DoMove(int direction)
    {
        if (m_data == null)
            return;

        int n = m_data.GetItems().Count;
        // The current position is the index of the record shown at the tree view's root in the
        // session's item list.
        int nCurrent = EnumerableExtensions2.IndexOf(m_data.GetItems(), m_figuresList.GetRoot());
        nCurrent += direction;
        // Out-of-range steps do nothing; with 5 records and the last one shown, index 4 + 1 = 5
        // fails the n check and returns.
        if (nCurrent < 0 || nCurrent >= n)
            return;

        var prof = m_data as SnapshotProxy;
        // A live session is frozen before moving, so new records cannot shift the list while
        // browsing.
        if (prof != null)
            prof.Freeze();

        SelectSampleAt(nCurrent, true);
    }

    void Realtime_Clear()
    {
        var prof = m_data as SnapshotProxy;
        if (prof != null)
            m_pauseButton.StateChecked = prof.IsFrozen();
        else
            m_pauseButton.StateChecked = true;

        // The toolbar switches to a solid state colour while paused and back to the title gradient
        // while running.
        m_toolbar.Background = m_pauseButton.StateChecked ? (IDrawable)GuiTheme.ControlStateColors[1] : new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true);
    }

    void UpdateSummary(SamplingProfiler.SampleRecord intervalData)
    {
        // A record whose threadId is 0 is reported as having no data instead of showing its start
        // time.
        if (intervalData.threadId == 0)
            m_summaryLabel.Text = "profilerWindow.noData".Localize();
        else
            m_summaryLabel.Text = intervalData.startTime.ToString();
    }


    public void SelectSampleAt(int nInterval, bool takeFocus)
    {
        // nInterval must be a valid index into the session's items; the tree view, side panel,
        // timeline selection and summary all show that record.
        var intervalData = GetSession().GetItems()[nInterval];
        m_figuresList.SetRoot(intervalData);
        m_samplerTree.SetFileInfo(intervalData);
        m_perfGraph.SetSelectedIndex(nInterval);
        UpdateSummary(intervalData);
        if (takeFocus)
            m_perfGraph.EnsureSelectionVisible();
    }

    public void SelectSample(SamplingProfiler.SampleRecord intervalData)
    {
        m_figuresList.SetRoot(intervalData);
        m_samplerTree.SetFileInfo(intervalData);
        // Same as SelectSampleAt, but the timeline index is found by searching the session's items
        // for this record.
        m_perfGraph.SetSelectedIndex(EnumerableExtensions2.IndexOf(GetSession().GetItems(), intervalData));
        UpdateSummary(intervalData);
    }

    void Data_Reset(SamplingProfiler.SampleRecord data)
    {
        // The passed record is ignored; the newest record is always selected, without scrolling
        // the timeline.
        SelectSampleAt(GetSession().GetItems().Count - 1, false);
    }

    bool OnMoreMenu()
    {
        m_moreButton.TrackPopupMenu(m_moreMenu, Gravity.BottomLeft, PointerKind.Mouse);
        return true;
    }

    protected override void OnWillAppear()
    {
        Placement = AppHost.Shell.ProfilerWindowPlacement;
        m_figuresList.GetEditor().SetWidths(AppHost.Shell.ProfilerWindowColumnLayout);
        // Restores the layout saved by OnWillDisappear before the base class shows the window.
        m_samplerTree.Width = AppHost.Shell.ProfilerSidePanelWidth;
        base.OnWillAppear();
    }

    protected override void OnDidAppear()
    {
        m_figuresList.TakeFocus();
        base.OnDidAppear();
    }

    protected override void OnWillDisappear()
    {
        // Update settings
        AppHost.Shell.ProfilerWindowPlacement = Placement;
        AppHost.Shell.ProfilerWindowColumnLayout = m_figuresList.GetEditor().GetWidths();
        AppHost.Shell.ProfilerSidePanelWidth = m_samplerTree.Width;

        // Clear
        SetSession(null);
        base.OnWillDisappear();
    }

    protected override void OnDidDisappear()
    {
        // Lets ShowWindow create a new window after this one has gone.
        sm_theWindow = null;
        base.OnDidDisappear();
    }

    public override ICommandTarget GetCommandTarget()
    {
        return m_commandDispatcher;
    }

    public void ResetSession()
    {
        SetSession(new SnapshotProxy(HostController.GetInstance().GetAudioEngine().GetAudioCore().GetBufferManager()));
        m_savePath = null;
        UpdateTitle();
    }


    [Command("profilerWindow.close")]
    public void CloseProfiler()
    {
        base.Close();
    }

    public override void OnClose()
    {
        base.OnClose();
        // The window disposes itself once the base close handling has finished.
        Dispose();
    }


    [Command("profilerWindow.save")]
    public void SaveProfile()
    {
        try
        {
            var fd = new FileDialog();
            var fileTypes = new List<string>();
            fileTypes.Add("profilerWindow.saveFileType".Localize());
            fileTypes.Add("*.profile");
            // The filter array lists a description followed by its pattern, limiting the dialog to
            // .profile files.
            fd.LoadFileTypes = fileTypes.ToArray();
            if (!fd.PromptSave())
                return;

            // m_savePath and the title are not updated after saving.
            BinarySerializer.SaveCompressed(m_data, fd.FileName);
        }
        catch (Exception ex)
        {
            // Any failure from the dialog or the serializer is shown to the user instead of being
            // thrown.
            MessageBox.Error(ex.Message);
        }
    }


    [Command("profilerWindow.open")]
    public void OpenProfile()
    {
        try
        {
            var fd = new FileDialog();
            var fileTypes = new List<string>();
            fileTypes.Add("profilerWindow.saveFileType".Localize());
            fileTypes.Add("*.profile");
            fd.LoadFileTypes = fileTypes.ToArray();
            if (!fd.PromptOpen())
                return;

            // The loaded file becomes a non-live session, so the pause button turns into the way
            // back to live capture.
            SetSession(new CompressedSongReader(fd.FileName));

            // Path and title change only after SetSession has succeeded.
            m_savePath = fd.FileName;
            UpdateTitle();
        }
        catch (Exception ex)
        {
            MessageBox.Error(ex.Message);
        }
    }


    [Command("profilerWindow.paused")]
    public void TogglePaused()
    {
        var prof = m_data as SnapshotProxy;
        if (prof == null)
        {
            ResetSession();
        }
        else
        {
            if (prof.IsFrozen())
                prof.Unfreeze();
            else
                prof.Freeze();
        }
    }

    [CommandState("profilerWindow.paused")]
    public CommandState GetPausedCommandState()
    {
        var prof = m_data as SnapshotProxy;
        // A loaded profile always reports Checked, matching the pause button set by
        // Realtime_Clear.
        if (prof == null)
            return CommandState.Checked;
        return prof.IsFrozen() ? CommandState.Checked : CommandState.Default;
    }

    [Command("profilerWindow.nextInterval")]
    public void NextInterval()
    {
        DoMove(1);
    }

    [Command("profilerWindow.previousInterval")]
    public void PreviousInterval()
    {
        DoMove(-1);
    }
}
