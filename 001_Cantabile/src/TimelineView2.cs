/*
 * A vertical panel with a header row of labels and a menu button above a TimelineView, editing the
 * timeline of the current media player rack. Shell active-object and document-switch events choose
 * the rack. The CurrentMediaPlayer setter subscribes to that rack and then derives the active
 * source (transport link and waveform) and the song settings (play ranges, loop count, view range,
 * time format). Callbacks from the timeline arrive through the ITimelineHost methods: viewport and
 * selection changes are written back into the song settings, and seek and scrub drive the source's
 * transport. Commands go through a CommandDispatcher over this view, with attributes binding
 * command names to handlers and state queries.
 */
using Cantabile;
using Cantabile.Core;
using GuiKit;
using GuiKit.Composited;
using GuiKit.DataTransfer;
using System;
using System.Linq;


public sealed class TimelineView2 : LinearLayout, IProvideCommandTarget, IProvideCommandContext, IBindingHost, ITitled, IDocumentHost, ITimelineHost
{
    /// <summary>
    /// Transport state captured by OnBeginScrub, so that OnEndScrub resumes playback only when it
    /// was playing before the scrub.
    /// </summary>
    bool _wasPlaying;
    CommandDispatcher _dispatcher;
    /// <summary>
    /// Kept so the CurrentMediaPlayer setter can point file drops at whichever rack is current.
    /// </summary>
    FileDropHandler _dragHandler;

    View _header;
    Button _btnMenu;
    Button _lblPlaylistMarker;
    Button _lblPlayPosition;
    Button _lblLoopMarker;
    TimelineView _timelineView;
    /// <summary>
    /// The next three fields are replaced only by the CurrentMediaPlayer setter, the
    /// CurrentSongSettings setter and OnActiveSourceChanged. Each removes its handlers from the old
    /// object before adding them to the new one.
    /// </summary>
    MediaPlayerRack _mediaPlayer;
    SongSettings _songSettings;
    DeviceControl _source;
    /// <summary>
    /// Built on the first ShowMenu call and reused afterwards.
    /// </summary>
    Menu _menu;

    public TimelineView2() : base(Orientation.Vertical)
    {
        // Setup style
        AutomationGroup = true;
        AutomationId = "Timeline";

        this.Height = 100;
        this.MinHeight = 80;
        this.Background = GuiTheme.ButtonFaceColor;
        this.TakesFocus = true;
        // The view is created with Gone set.
        this.Gone = true;

        // The dispatcher wraps this view and is returned as the command target for every command
        // group.
        _dispatcher = new CommandDispatcher(this);

        // Subscribe to stuff
        this.DropHandler = _dragHandler = new FileDropHandler();
        this.DropFormats = new string[] { DataBundle.Format.FileList };

        // These two events are the only places in this class that choose the rack; everything else
        // follows from CurrentMediaPlayer.
        AppHost.Shell.AddActiveObjectChanged(OnActiveObjectChanged);
        HostController.GetInstance().AddDocumentSwitchedHandler(OnDocumentSwitched);

        InitSubViews = new View[]
        {
            // Header view
            _header = new LinearLayout(Orientation.Horizontal)
            {
                RenderMode = RenderMode.Memory,
                Background = GuiTheme.ButtonFaceColor,
                Width = -1,
                Height = 28,
                Gravity = Gravity.Left | Gravity.CenterVertical,
                Spacing = 8,
                MarginLeft = 10,
                InitSubViews = new View[]
                {
                    new Label(Localizer.Localize(StringTable2.Get(-1952170022))) { Font = GuiTheme.DefaultFont, TextColor = GuiTheme.ErrorColor, MarginLeft = 5 },
                    (_lblPlaylistMarker = new StaticLabel("<none>")
                    {
                        Width = -2,
                        MinWidth = 150,
                        TrackPopup = SelectPlayRange,
                        TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952170039)), Localizer.Localize(StringTable2.Get(-1952169992))),
                        Tag = new IndexSelection(new int[] { 18, 17, 19, 20 })
                    }),
                    (_lblLoopMarker = new StaticLabel("<none>")
                    {
                        MarginLeft = 20,
                        Width = -2,
                        MeasurementText = Localizer.Localize(StringTable2.Get(-1952170092)),
                        Gravity = Gravity.Center,
                        TrackPopup = SelectLoopMode,
                        TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952097781)), Localizer.Localize(StringTable2.Get(-1952170110)))
                    }),
                    (_lblPlayPosition = new StaticLabel("<none>")
                    {
                        MarginLeft = 20,
                        Width = -2,
                        MeasurementText = Localizer.Localize(StringTable2.Get(-1952170935)),
                        Gravity = Gravity.Center,
                        TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952170896)), Localizer.Localize(StringTable2.Get(-1952170983)))
                    }),

                    new View() { Width = -1 },
                    (_btnMenu = new Button(string.Empty)
                    {
                        Image = new SelectDrawable(
                                    new ImageDrawable(StringTable2.Get(-1952142629), Gravity.Center),
                                    new ImageDrawable(StringTable2.Get(-1952142600), Gravity.Center)),
                        Width = 24,
                        Height = 24,
                        TakesFocus = false,
                        TrackPopup = ShowMenu
                    }),
                }
            },

            // Timeline
            _timelineView = new TimelineView()
            {
                Width = -1,
                Height = -1,
            }
        };

        // Routes the TimelineView's callbacks into the ITimelineHost methods below.
        _timelineView.SetListener(this);
    }

    void ITimelineHost.OnFocusedPositionChanged()
    {
        // Keeps the position label in step with the timeline's focused position.
        UpdatePlayPositionText();
    }

    void ITimelineHost.OnViewportChanged()
    {
        // Viewport and selection are stored in the song settings. Without settings, changes stay
        // only in the timeline.
        if (_songSettings != null)
        {
            _songSettings.SetViewStartPosition(_timelineView.GetViewportStart());
            _songSettings.SetViewEndPosition(_timelineView.GetViewportEnd());
        }
    }

    void ITimelineHost.OnSelectionChanged()
    {
        if (_songSettings != null)
        {
            _songSettings.SetPositions(_timelineView.GetSelectionStart(), _timelineView.GetSelectionEnd());
        }
    }

    void ITimelineHost.OnSeek(long position)
    {
        // Stops a playing transport before seeking. It is not restarted, so a seek always leaves
        // the transport stopped.
        if (_source != null)
        {
            if (_source.GetLink().GetTransportState() == TransportState.Playing)
            {
                _source.GetLink().Stop();
            }
            _source.GetLink().SeekTo(position);
        }
    }

    void ITimelineHost.OnBeginScrub()
    {
        if (_source != null)
        {
            // Stop is called whether or not it was playing; only the earlier state is remembered.
            _wasPlaying = _source.GetLink().GetTransportState() == TransportState.Playing;
            _source.GetLink().Stop();
        }
    }

    void ITimelineHost.OnEndScrub()
    {
        // Playback resumes only if the transport was playing when OnBeginScrub ran.
        if (_source != null && _wasPlaying)
        {
            _source.GetLink().Play();
        }
    }

    MediaPlayerRack CurrentMediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            // The equality guard stops the handlers from being added twice and skips a pointless
            // refresh.
            if (_mediaPlayer == value)
                return;

            if (_mediaPlayer != null)
            {
                _mediaPlayer.RemoveHostDetached(OnHostDetached);
                _mediaPlayer.RemoveContentChanged(OnContentChanged);
                _mediaPlayer.RemoveActiveSourceChanged(OnActiveSourceChanged);
            }

            _mediaPlayer = value;
            // File drops follow the current rack, and a null rack is passed through as the drop
            // target.
            _dragHandler.SetDropTarget(value);

            if (_mediaPlayer != null)
            {
                _mediaPlayer.AddHostDetached(OnHostDetached);
                _mediaPlayer.AddContentChanged(OnContentChanged);
                _mediaPlayer.AddActiveSourceChanged(OnActiveSourceChanged);
            }

            // Loads the new rack's current source, or none, then its current file as song
            // settings. This runs even when the rack becomes null, so the timeline and labels are
            // cleared.
            OnActiveSourceChanged(null, _mediaPlayer == null ? null : _mediaPlayer.CurrentSource());
            OnContentChanged();
        }
    }

    SongSettings CurrentSongSettings
    {
        get => _songSettings;
        set
        {
            // Same guard-detach-attach pattern as CurrentMediaPlayer.
            if (_songSettings == value)
                return;

            if (_songSettings != null)
            {
                _songSettings.RemovePlayRangeChangedHandler(UpdateTimelineRange);
                _songSettings.RemovePlayRangeListChangedHandler(UpdatePlayMarkersText);
            }

            _songSettings = value;

            if (_songSettings != null)
            {
                _songSettings.AddPlayRangeChangedHandler(UpdateTimelineRange);
                _songSettings.AddPlayRangeListChangedHandler(UpdatePlayMarkersText);
                _songSettings.AddLoopCountChangedHandler(UpdateLoopMarkersText);
                // The time format is copied into the timeline only when settings exist. On null,
                // the timeline keeps its last format.
                _timelineView.SetTimeFormat(_songSettings.GetTimeFormat());
            }

            UpdatePlayMarkersText();
            UpdateTimelineRange();
            UpdateLoopMarkersText();
        }
    }

    void UpdateTimelineRange()
    {
        if (_songSettings != null)
        {
            // Copies the stored selection and visible range into the timeline. With no settings,
            // the timeline is left as it is.
            _timelineView.SetSelectionStartRaw(_songSettings.GetStartPosition());
            _timelineView.SetSelectionEndRaw(_songSettings.GetEndPosition());
            _timelineView.SetVisibleRange(_songSettings.GetViewStartPosition(), _songSettings.GetViewEndPosition());
        }
    }

    void UpdatePlayMarkersText()
    {
        if (_songSettings == null)
        {
            _lblPlaylistMarker.Text = "<none>";
            return;
        }

        if (_songSettings.GetCurrentPlayRange() != null)
        {
            _lblPlaylistMarker.Text = _songSettings.GetCurrentPlayRange().GetName();
            return;
        }

        _lblPlaylistMarker.Text = Localizer.Localize(StringTable2.Get(-1952099062));
    }

    void UpdateLoopMarkersText()
    {
        if (_songSettings == null)
        {
            _lblLoopMarker.Text = "<none>";
            return;
        }

        // A loop count of 0 or 1 gets its own text. Any other count is put into a format string,
        // so a count of 4 is passed as the format's argument 4.
        if (_songSettings.GetLoopCount() == 0)
        {
            _lblLoopMarker.Text = Localizer.Localize(StringTable2.Get(-1952170971));
            return;
        }

        if (_songSettings.GetLoopCount() == 1)
        {
            _lblLoopMarker.Text = Localizer.Localize(StringTable2.Get(-1952170789));
            return;
        }

        _lblLoopMarker.Text = string.Format(Localizer.Localize(StringTable2.Get(-1952170808)), _songSettings.GetLoopCount());
    }

    bool SelectPlayRange()
    {
        // Returns false without showing a popup when no song settings are loaded.
        if (_songSettings == null)
            return false;

        _songSettings.SortPlayRanges();

        var choice = new PopupListSelector<LoopRegion>();
        choice.SetItemText(GetPlayRangeName);
        choice.SetItemAction((a) => _songSettings.SetCurrentPlayRange(a));
        // The list starts with a single null entry. Choosing it calls SetCurrentPlayRange(null),
        // as ClearMarkers does.
        choice.AddItems(Enumerable.Repeat<LoopRegion>(null, 1).Concat(_songSettings.GetPlayRanges()));
        choice.SelectItem(_songSettings.GetCurrentPlayRange());
        choice.SetFilterText(Localizer.Localize(StringTable2.Get(-1952170760)));
        choice.ShowPopup(_lblPlaylistMarker, Gravity.Top);
        return true;
    }

    bool SelectLoopMode()
    {
        if (_songSettings == null)
            return false;

        _songSettings.SortPlayRanges();

        var choice = new PopupListSelector<int>();
        choice.SetItemText(GetLoopModeName);
        choice.SetItemAction(OnLoopModeSelected);
        // Range(0, 18) yields the 18 values 0 through 17. GetLoopModeName gives 0, 1 and 17 their
        // own text and shows the rest as digits. A current count above 17 matches no entry.
        choice.AddItems(Enumerable.Range(0, 18));
        choice.SelectItem(_songSettings.GetLoopCount());
        choice.SetFilterText(Localizer.Localize(StringTable2.Get(-1952170784)));
        choice.ShowPopup(_lblLoopMarker, Gravity.Top);
        return true;
    }

    void OnHostDetached()
    {
        // Going through the setter removes the handlers and clears the source and song settings.
        CurrentMediaPlayer = null;
    }

    void OnContentChanged()
    {
        if (_mediaPlayer == null)
        {
            CurrentSongSettings = null;
        }
        else
        {
            // The rack's current file becomes the song settings, and the setter refreshes the
            // labels and range.
            CurrentSongSettings = _mediaPlayer.CurrentFile();
        }
        UpdatePlayPositionText();
    }

    void OnActiveSourceChanged(DeviceControl oldSource, DeviceControl newSource)
    {
        // Handlers are taken off the old link before _source is replaced, so a replaced source no
        // longer updates this view.
        if (_source != null)
        {
            _source.GetLink().RemoveTransportChangedHandler(OnTransportStateChanged);
            _source.GetLink().RemoveTransportChangedHandler(OnTimingChanged);
        }

        _source = newSource;

        if (_source != null)
        {
            // A new WaveformDisplay is created on every source change.
            _timelineView.SetWaveform(new WaveformDisplay(_source));
            _timelineView.SetSequence(_source.GetLink());
        }
        else
        {
            _timelineView.SetWaveform(null);
            _timelineView.SetSequence(null);
        }

        if (_source != null)
        {
            _source.GetLink().AddTransportChangedHandler(OnTransportStateChanged);
            _source.GetLink().AddTransportChangedHandler(OnTimingChanged);
        }

        // Refreshes the animation-timer state and the timeline range immediately, rather than
        // waiting for the next event.
        OnTransportStateChanged();
        UpdateTimelineRange();
    }

    void OnTransportStateChanged()
    {
        if (_source != null && _source.GetLink().GetTransportState() == TransportState.Playing)
        {
            // The animation timer runs only while playing. Each tick calls OnAnimationTimer, which
            // keeps the playhead in view. Every transport change also calls FollowPlayhead once.
            WantsAnimationTimer = true;
        }
        else
        {
            WantsAnimationTimer = false;
        }
        _timelineView.FollowPlayhead(true);
    }

    void OnTimingChanged()
    {
        _timelineView.InvalidateRuler();
    }

    protected override void OnAnimationTimer()
    {
        _timelineView.FollowPlayhead(true);
    }

    void UpdatePlayPositionText()
    {
        if (_source != null)
        {
            // The second argument is true only when the timeline shows musical time, so the label
            // uses the same format as the ruler.
            _lblPlayPosition.Text = _source.GetLink().FormatTime(_timelineView.GetFocusedPosition(), _timelineView.GetTimeFormat() == TimeFormat.Musical);
            return;
        }

        _lblPlayPosition.Text = "<none>";
    }

    public override bool TakeFocus()
    {
        // Focus goes to the inner timeline, and the method always returns true.
        _timelineView.TakeFocus();
        return true;
    }

    protected override bool OnPreviewPointerEvent(View view, PointerEvent pe, int buttons, Vector wheelDelta)
    {
        // Only pointer-down events are handled here; everything else goes to the base class.
        if (pe == PointerEvent.Down)
        {
            // Clicked on time ruler or nothing? don't take focus
            if (view == _timelineView || _timelineView.IsSuperviewOf(view))
            {
                return false;
            }

            // Never had focus? then take focus without forwarding mouse down
            if (FocusPresence == Presence.None)
            {
                TakeFocus();
                return false;
            }
        }

        return base.OnPreviewPointerEvent(view, pe, buttons, wheelDelta);
    }

    ICommandTarget IProvideCommandTarget.GetCommandTarget(string group)
    {
        return _dispatcher;
    }

    bool ShowMenu()
    {
        if (_menu == null)
        {
            _menu = new Menu(null)
            {
                InitItems = new MenuBase[]
                {
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1952170871)), StringTable2.Get(-1952133453)),
                    new MenuSeparator(),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1952170828)), StringTable2.Get(-1952133596)),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1952170844)), StringTable2.Get(-1952133440)),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1952170684)), StringTable2.Get(-1952133314)),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1952170642)), StringTable2.Get(-1952133666)),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1952170721)), StringTable2.Get(-1952133879)),
                    new MenuSeparator(),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1952170737)), StringTable2.Get(-1952119845)),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1952170700)), StringTable2.Get(-1952119837)),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1952170532)), StringTable2.Get(-1952119899)),
                    new MenuSeparator(),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1952170549)), StringTable2.Get(-1952120575)),
                    new MenuSeparator(),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1952170528)), StringTable2.Get(-1952170619)),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1952170589)), StringTable2.Get(-1951940025)),
                    new MenuSeparator(),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1951940068)), StringTable2.Get(-1952120720)),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1951940091)), StringTable2.Get(-1952086548)),
                    new MenuItem(Localizer.Localize(StringTable2.Get(-1951940052)), StringTable2.Get(-1952085414))
                }
            };
        }

        // Runs on every show, not only when the menu is first built.
        AppHost.Shell.ShortcutKeys.UpdateMenu(_menu, false);
        _btnMenu.TrackPopupMenu(_menu, Gravity.Top, PointerKind.None);
        return true;
    }

    [CommandState("timeline|view.zoomIn")]
    [CommandState("timeline|view.zoomAll")]
    [CommandState("timeline|view.chooseLoopMode")]
    [CommandState("timeline|view.zoomFocus")]
    [CommandState("timeline|view.choosePlayRange")]
    [CommandState("timeline|view.zoomOut")]
    [CommandState("timeline|view.zoomPlayRange")]
    CommandState CanHaveMetaData()
    {
        if (_source == null)
            return CommandState.Disabled;

        return CommandState.Normal;
    }

    [Command("timeline|view.zoomAll")]
    void ZoomAll()
    {
        _timelineView.ShowFullRange();
    }

    [Command("timeline|view.zoomFocus")]
    void ZoomFocus()
    {
        _timelineView.ZoomToDefaultWindow();
    }

    [Command("timeline|view.zoomPlayRange")]
    void ZoomPlayRange()
    {
        _timelineView.ZoomToHandles();
    }

    [Command("timeline|view.zoomIn")]
    void ZoomIn()
    {
        _timelineView.ZoomOut();
    }

    [Command("timeline|view.zoomOut")]
    void ZoomOut()
    {
        _timelineView.ZoomIn();
    }

    [Command("timeline|view.menu")]
    void ShowMenuCommand()
    {
        // Opens the same popup as clicking the button, through the button's TrackPopup callback
        // ShowMenu.
        _btnMenu.TrackPopup();
    }

    [Command("timeline|edit.setLeftMarker")]
    void SetLeftMarker()
    {
        if (_source != null)
        {
            // The left marker moves to the current playhead position; nothing happens without a
            // source.
            _timelineView.SetSelectionStart(_timelineView.GetPlayheadPosition());
        }
    }

    [Command("timeline|edit.setRightMarker")]
    void SetRightMarker()
    {
        if (_source != null)
        {
            // After the right marker is set, the transport is stopped and moved back to the
            // selection start, so it rests at the left marker.
            _timelineView.SetSelectionEnd(_timelineView.GetPlayheadPosition());
            _source.GetLink().Stop();
            _source.GetLink().SeekTo(_timelineView.GetSelectionStart());
        }
    }

    [Command("timeline|edit.clearMarkers")]
    void ClearMarkers()
    {
        if (_songSettings != null)
        {
            // Clears the current play range, as picking the null entry in SelectPlayRange does.
            _songSettings.SetCurrentPlayRange(null);
        }
    }

    [CommandState("edit.delete")]
    [CommandState("timeline|edit.savePlayRange")]
    [CommandState("edit.deleteKeepConnections")]
    [CommandState("edit.rename")]
    CommandState CanEditPlayRange()
    {
        // Without song settings these commands are hidden rather than disabled.
        if (_songSettings != null)
            return CommandState.Normal;

        return CommandState.Hidden;
    }

    [Command("timeline|edit.savePlayRange")]
    void SavePlayRange()
    {
        string currentRange = string.Empty;
        // The prompt is filled in only for a temporary current range, using its description.
        // Otherwise it starts empty.
        if (_songSettings.GetCurrentPlayRange() != null && _songSettings.GetCurrentPlayRange().Temporary)
        {
            currentRange = _songSettings.GetCurrentPlayRange().GetDescription();
        }

        var d = new TextPromptDialog(Localizer.Localize(StringTable2.Get(-1952120814)), currentRange, (v) => { });
        d.SetCloseIfUnchanged(false);
        // A new range is added with the entered text only when the dialog returns true.
        if (d.DoModal())
        {
            _songSettings.AddPlayRange(d.GetEnteredText());
        }
    }

    [Command("edit.rename")]
    void Rename()
    {
        // With no current range, renaming falls back to saving a new one.
        if (_songSettings.GetCurrentPlayRange() == null)
        {
            SavePlayRange();
            return;
        }

        // ValidatePlayRangeName checks the entered text against the other ranges' names.
        var d = new TextPromptDialog(Localizer.Localize(StringTable2.Get(-1951939881)), _songSettings.GetCurrentPlayRange().GetName(), ValidatePlayRangeName);
        if (d.DoModal())
        {
            _songSettings.RenameCurrentPlayRange(d.GetEnteredText());
        }
    }

    [Command("edit.delete")]
    [Command("edit.deleteKeepConnections")]
    void DeleteMarker()
    {
        // Both delete commands remove the current play range in the same way.
        _songSettings.RemoveCurrentPlayRange();
    }

    [CommandText("edit.rename")]
    string RenameText()
    {
        return Localizer.Localize(StringTable2.Get(-1951939841));
    }

    [CommandText("edit.deleteKeepConnections")]
    [CommandText("edit.delete")]
    string DeleteMarkerText()
    {
        return Localizer.Localize(StringTable2.Get(-1951940052));
    }

    [Command("timeline|view.choosePlayRange")]
    void SelectLoopText()
    {
        _lblPlaylistMarker.TrackPopup();
    }

    [Command("timeline|view.chooseLoopMode")]
    void SelectLoopMode_Command()
    {
        _lblLoopMarker.TrackPopup();
    }

    void SetTimeFormat(TimeFormat format)
    {
        // Without song settings this does nothing. Otherwise the format is stored in the settings,
        // applied to the ruler, and shown in the position label.
        if (_songSettings != null)
        {
            _songSettings.SetTimeFormat(format);
            _timelineView.SetTimeFormat(format);
            UpdatePlayPositionText();
        }
    }

    [Command("timeline|view.musicalTimeFormat")]
    void MusicalTimeDisplay()
    {
        SetTimeFormat(TimeFormat.Musical);
    }

    [Command("timeline|view.realtimeTimeFormat")]
    void RealtimeTimeDisplay()
    {
        SetTimeFormat(TimeFormat.Realtime);
    }

    [CommandState("timeline|view.musicalTimeFormat")]
    CommandState CanMusicalTimeDisplay()
    {
        // Disabled without a source, and checked when this format is the timeline's current one.
        // The realtime state below follows the same rule.
        if (_source == null)
            return CommandState.Disabled;
        if (_timelineView.GetTimeFormat() == TimeFormat.Musical)
            return CommandState.Checked;
        return CommandState.Normal;
    }

    [CommandState("timeline|view.realtimeTimeFormat")]
    CommandState CanRealtimeTimeDisplay()
    {
        if (_source == null)
            return CommandState.Disabled;
        if (_timelineView.GetTimeFormat() == TimeFormat.Realtime)
            return CommandState.Checked;
        return CommandState.Normal;
    }

    // Shortcut key handling
    [Command("timeline|edit.selectContent")]
    void SelectContent()
    {
        _timelineView.SelectContent();
    }

    [Command("timeline|edit.selectLeftMarker")]
    void SelectLeftMarker()
    {
        _timelineView.SelectStartHandle();
    }

    [Command("timeline|edit.selectRightMarker")]
    void SelectRightMarker()
    {
        _timelineView.SelectEndHandle();
    }

    [Command("timeline|edit.selectPlayPosition")]
    void SelectPlayPosition()
    {
        _timelineView.SelectPlayHandle();
    }

    [Command("timeline|edit.snapMode")]
    void SnapMode_Command()
    {
        // Toggles the timeline's snap-to-grid flag.
        _timelineView.SetSnapToGrid(!_timelineView.GetSnapToGrid());
    }

    [CommandState("timeline|edit.snapMode")]
    CommandState SnapMode_State()
    {
        // Shown as active while snapping is on.
        if (_timelineView.GetSnapToGrid())
            return CommandState.Active;
        return CommandState.Normal;
    }

    /// <summary>
    /// Reads and writes the timeline's own flag, so this stored setting and the snap command always
    /// agree.
    /// </summary>
    [Configurable("snapMode")]
    public bool SnapMode
    {
        get { return _timelineView.GetSnapToGrid(); }
        set { _timelineView.SetSnapToGrid(value); }
    }

    // Context
    string IProvideCommandContext.GetCommandContext()
    {
        // The command context is always "playlist".
        return "playlist";
    }

    string ITitled.GetTitle()
    {
        if (_mediaPlayer == null)
            return null;

        // The title is the rack's stored name, or null when there is no rack.
        return ((IBindingSource)_mediaPlayer).GetStoredName();
    }

    RackDocument IDocumentHost.GetDocument()
    {
        if (_mediaPlayer == null)
            return null;

        // Null when there is no rack, or when the rack's host is not a RackDocument.
        return _mediaPlayer.GetHost() as RackDocument;
    }

    bool IBindingHost.KeepsBindingObject()
    {
        return false;
    }

    object IBindingHost.GetBindingObject()
    {
        return _mediaPlayer;
    }

    void OnActiveObjectChanged()
    {
        // An active rack is used directly, and a connection whose target is a rack selects that
        // rack. Any other active object leaves the current rack unchanged.
        var rack = AppHost.Shell.GetActiveObject() as MediaPlayerRack;
        if (rack != null)
        {
            CurrentMediaPlayer = rack;
        }

        var connection = AppHost.Shell.GetActiveObject() as Connection;
        if (connection != null && connection.GetTarget() is MediaPlayerRack)
        {
            CurrentMediaPlayer = (MediaPlayerRack)connection.GetTarget();
        }
    }

    void OnDocumentSwitched(SongProject project)
    {
        MediaPlayerRack rack = null;
        if (HostController.GetInstance().GetCurrentSong() != null)
        {
            // Picks the first rack among the current song's objects. With no song or no rack, null
            // is set and the view is cleared.
            rack = HostController.GetInstance().GetCurrentSong().GetObjects().OfType<MediaPlayerRack>().FirstOrDefault();
        }
        CurrentMediaPlayer = rack;
    }

    void OnLoopModeSelected(int mode)
    {
        // Entry 17, the last in the list, opens an IntegerDialog seeded with the current count. If
        // it is cancelled the count is unchanged. Any other entry becomes the count directly, so
        // choosing 3 sets a loop count of 3.
        if (mode == 17)
        {
            var d = new IntegerDialog(_songSettings.GetLoopCount());
            if (d.DoModal())
            {
                _songSettings.SetLoopCount(d.GetValue());
                return;
            }
        }
        else
        {
            _songSettings.SetLoopCount(mode);
        }
    }

    void ValidatePlayRangeName(string name)
    {
        // The current range is excluded, so keeping a range's own name passes. A name used by any
        // other range throws a ValidationError.
        if (_songSettings.GetPlayRanges().Any((o) => o.GetName() == name && o != _songSettings.GetCurrentPlayRange()))
            throw new ValidationError(Localizer.Localize(StringTable2.Get(-1951939866)), null);
    }

    static string GetPlayRangeName(LoopRegion region)
    {
        // The null entry in the play-range popup gets the same localized text as the label shows
        // when no range is current.
        if (region != null)
            return region.GetName();

        return Localizer.Localize(StringTable2.Get(-1952099062));
    }

    static string GetLoopModeName(int mode)
    {
        if (mode == 0)
            return Localizer.Localize(StringTable2.Get(-1952170238));
        if (mode == 1)
            return Localizer.Localize(StringTable2.Get(-1952084745));
        if (mode == 17)
            return Localizer.Localize(StringTable2.Get(-1952085167));
        // Values with no special text are shown as digits, so 5 becomes "5".
        return mode.ToString();
    }
}
