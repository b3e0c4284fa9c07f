/*
 * A 50-pixel-high bar that shows timecode, progress and tempo labels, a status strip, and update,
 * blog and promo buttons. It swaps these either for a short-lived status message or for the
 * quick-controller action-list labels. The constructor connects update-service events,
 * quick-controller state changes and engine log messages to ShowStatus. Host log messages go
 * through a MessageBatcher, which folds each burst into a single status line.
 * UpdateButtonVisibility decides which group is visible, and OnBoundsChanged places the right-hand
 * buttons according to their current visibility. The bar also acts as the status strip's row
 * source, reporting rows from the transport's time signature.
 */
using GuiKit;
using GuiKit.Composited;
using System;
using System.Collections.Generic;
using System.Linq;

class TransportBar : View, IRowSource
{
    // Timer to clear status text
    Timer _statusClearTimer;

    // Quick controller
    QuickController _quickController;

    BoundLabel _timecodeText;
    BoundLabel _progressLabel;
    BoundLabel _tempoLabel;
    Button _updateButton;
    Button _blogButton;
    Button _promoButton;
    StatusStrip _statusStrip;
    BoundLabel _actionListLabel;
    BoundLabel _actionListHintLabel;
    Label _systemStatusLabel;

    /// <summary>
    /// Set by ShowCommandPopup, and cleared either by EndActionList or by the popup itself when its
    /// tracking finishes.
    /// </summary>
    ListPopup _actionListPopupWindow;

    // The current search text
    string _searchText;

    public TransportBar()
    {
        // The owner is set before the batcher is registered as a handler, because Flush calls back
        // into the private ShowStatus.
        var batcher = new MessageBatcher();
        batcher.owner = this;

        // Background
        Background = new NineSliceImage(StringTable2.cca(-1952177036), new EdgeInsets(10), 1f);
        Height = 50;
        Width = -1;

        RenderMode = RenderMode.RealTime;

        SubViews.Add(_actionListLabel = new BoundLabel(StringTable2.cca(-1952177132))
        {
            Font = new Font(GuiTheme.GetDefaultFontName(), 24, true),
            TextColor = GuiTheme.GridLineColor,
            Gravity = Gravity.Center,
        });

        SubViews.Add(_actionListHintLabel = new BoundLabel(StringTable2.cca(-1952177093))
        {
            Font = new Font(GuiTheme.GetDefaultFontName(), 14, false),
            TextColor = GuiTheme.GridLineColor,
            Gravity = Gravity.Center,
        });

        SubViews.Add(_systemStatusLabel = new Label()
        {
            Font = new Font(GuiTheme.GetDefaultFontName(), 14, true),
            TextColor = GuiTheme.GridLineColor,
            Gravity = Gravity.Center
        });

        SubViews.Add(_timecodeText = new BoundLabel(StringTable2.cca(-1952090937))
        {
            Font = GuiTheme.TitleFont,
            TextColor = GuiTheme.GridLineColor,
            Gravity = Gravity.Center,
            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952176937)), Localizer.Localize(StringTable2.cca(-1952176905))),
        });

        SubViews.Add(_progressLabel = new BoundLabel(StringTable2.cca(-1952176962))
        {
            Font = GuiTheme.DefaultFont,
            TextColor = GuiTheme.GridLineColor,
            Gravity = Gravity.Left,
            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952176812)), Localizer.Localize(StringTable2.cca(-1952176831))),
        });

        SubViews.Add(_tempoLabel = new BoundLabel(StringTable2.cca(-1952077200))
        {
            Font = GuiTheme.DefaultFont,
            TextColor = GuiTheme.GridLineColor,
            Gravity = Gravity.Center,
            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952176851)), Localizer.Localize(StringTable2.cca(-1952176678))),
        });

        SubViews.Add(_updateButton = new Button(String.Empty)
        {
            Image = new ImageDrawable(StringTable2.cca(-1952176746), Gravity.Center),
            Visible = UpdateService.Instance.IsUpdateAvailable(),
            Click = () => { AppHost.Shell.ShowUpdateDialog(); },
            AccessibilityText = Localizer.Localize(StringTable2.cca(-1952176727)),
            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952089261)), Localizer.Localize(StringTable2.cca(-1952175544))),
        });

        SubViews.Add(_blogButton = new Button(String.Empty)
        {
            Image = new ImageDrawable(StringTable2.cca(-1952175611), Gravity.Center),
            Visible = UpdateService.Instance.IsUpdateAvailable(),
            Click = () => { AppHost.Shell.OpenLatestBlogPost(); },
            AccessibilityText = Localizer.Localize(StringTable2.cca(-1952175394)),
            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952175364)), Localizer.Localize(StringTable2.cca(-1952175384))),
        });

        // Promo Info

        SubViews.Add(_promoButton = new Button(StringTable2.cca(-1952099202))
        {
            Font = new Font(StringTable2.cca(-1952167091), 17, false),
            TextColor = new SelectColor(new Color(0x247CFFu), new Color(0x247CFFu), null, null, null),
            Visible = UpdateService.Instance.PromoInfo != null && UpdateService.Instance.IsPromoAcknowledged(),
            Click = () => { UpdateService.Instance.SetPromoAcknowledged(false); }
        });

        // Status strip
        _statusStrip = new StatusStrip();
        _statusStrip.SetValueSource(this);
        SubViews.Add(_statusStrip);

        HostController.GetInstance().GetAudioEngine().GetAudioCore();

        UpdateService.Instance.AddChanged(OnToolbarVisibilityChanged);
        UpdateService.Instance.AddPromoChanged(OnPromoInfoChanged);
        // These assignments replace the Visible values set in the initializers. The blog button
        // ends up following HasUnacknowledgedBlog, not the update flag.
        _updateButton.Visible = UpdateService.Instance.IsUpdateAvailable();
        _blogButton.Visible = UpdateService.Instance.HasUnacknowledgedBlog();
        UpdatePromoButton();

        WantsAnimationTimer = true;

        _quickController = AppHost.Shell.QuickController;
        _quickController.AddStateChanged(OnStateChanged);

        // Engine log messages go straight to ShowStatus along with their level. Host log messages
        // are queued instead, and the batcher shows one Info-level line per burst.
        HostController.GetInstance().GetAudioEngine().AddLogHandler(ShowStatus);
        HostController.GetInstance().AddLogMessageHandler(batcher.Queue);
    }

    /// <summary>
    /// Returns null for a null path. Otherwise it returns the extension lowercased, so "Take.WAV"
    /// gives ".wav" and a path with no extension gives an empty string.
    /// </summary>
    static string GetLowerExtension(string filePath)
    {
        if (filePath == null)
            return null;

        string ext = System.IO.Path.GetExtension(filePath);
        if (ext == null)
            return null;

        return ext.ToLowerInvariant();
    }

    void UpdatePromoButton()
    {
        var info = UpdateService.Instance.PromoInfo;
        // The button is shown only while a promo exists and IsPromoAcknowledged is true. Text,
        // tooltip and colour are refreshed only when info is non-null, so a cleared promo keeps
        // its last text but is hidden.
        _promoButton.Visible = info != null && UpdateService.Instance.IsPromoAcknowledged();
        if (info != null)
        {
            _promoButton.AccessibilityText = info.Title;
            _promoButton.TooltipInfo = new TooltipInfo(info.Title, info.SubTitle);
            _promoButton.Text = info.Icon;
            _promoButton.TextColor = Color.Parse(info.IconColor);
        }
    }

    void ShowStatus(string message, LogLevel level)
    {
        // Set the status message
        _systemStatusLabel.Text = message;
        // Errors and warnings are shown in red, and every other level in the theme's success
        // colour.
        if (level == LogLevel.Error || level == LogLevel.Warning)
            _systemStatusLabel.TextColor = Color.Red;
        else
            _systemStatusLabel.TextColor = GuiTheme.SuccessColor;

        UpdateButtonVisibility();

        // The timer is created once and reused. Stopping it before Start restarts the countdown,
        // so each new message gets the full delay before ClearStatus runs.
        if (_statusClearTimer == null)
            _statusClearTimer = new Timer(1.5, ClearStatus);
        else
            _statusClearTimer.Stop();
        _statusClearTimer.Start();
    }

    // Show the popup menu when right clicking on the timecode
    public override void OnContextMenu(PointerKind pointerKind, View source, Vector? clientPos)
    {
        // Only the timecode label gets this menu. Its two items set MusicalTransportPosition to
        // true or false, and the check mark follows the host's current value. The base handler
        // runs in every case.
        if (source == _timecodeText)
        {
            var host = HostController.GetInstance();
            var menu = new Menu((string)null)
            {
                InitItems = new MenuBase[] {
                    new MenuItem(Localizer.Localize(StringTable2.cca(-1952175265)), null) { Checked = host.MusicalTransportPosition, Clicked = (mi) => { host.MusicalTransportPosition = true; } },
                    new MenuItem(Localizer.Localize(StringTable2.cca(-1952175285)), null) { Checked = !host.MusicalTransportPosition, Clicked = (mi) => { host.MusicalTransportPosition = false; } },
                },
            };
            // When clientPos is null, the menu opens at the centre of the source's bounds.
            _timecodeText.TrackPopupMenu(menu, clientPos.HasValue ? clientPos.Value : source.Bounds.Center, pointerKind);
        }

        base.OnContextMenu(pointerKind, source, clientPos);
    }

    protected override bool OnPreviewPointerEvent(View view, PointerEvent pointerEvent, int pointerId, Vector pos)
    {
        // A mouse double-click on any view this bar previews expands the quick controller and
        // consumes the event, provided the edition has the feature. Other pointer kinds, and other
        // events, fall through to the base handler.
        if (AppInfo.HasEdition(FeatureFlag.QuickController) && pointerEvent == PointerEvent.DoubleClick && View.GetPointerKind(pointerId) == PointerKind.Mouse)
        {
            _quickController.SetEnabled(true);
            _quickController.SetMode(QuickControllerAction.Expanded);
            return true;
        }

        return base.OnPreviewPointerEvent(view, pointerEvent, pointerId, pos);
    }

    /// <summary>
    /// Controller mode takes priority: while it is active, only the action-list labels show, even
    /// if status text is pending. Otherwise, non-empty status text shows only the status label.
    /// With neither, the normal labels, the strip and the service-driven buttons return.
    /// </summary>
    void UpdateButtonVisibility()
    {
        bool hasSystemStatusText = !string.IsNullOrEmpty(_systemStatusLabel.Text);
        bool inControllerMode = _quickController.GetMode() != QuickControllerAction.Normal;
        _timecodeText.Visible = !inControllerMode && !hasSystemStatusText;
        _tempoLabel.Visible = !inControllerMode && !hasSystemStatusText;
        _statusStrip.Visible = !inControllerMode && !hasSystemStatusText;

        _actionListLabel.Visible = inControllerMode;
        _actionListHintLabel.Visible = inControllerMode;

        _systemStatusLabel.Visible = !inControllerMode & hasSystemStatusText;

        _progressLabel.Visible = !inControllerMode && !hasSystemStatusText;

        // The three buttons are forced hidden while an overlay is showing, and their visibility is
        // re-read from the update service once both overlays are gone.
        if (inControllerMode || hasSystemStatusText)
        {
            _updateButton.Visible = false;
            _blogButton.Visible = false;
            _promoButton.Visible = false;
        }
        else
        {
            _updateButton.Visible = UpdateService.Instance.IsUpdateAvailable();
            _blogButton.Visible = UpdateService.Instance.HasUnacknowledgedBlog();
            _promoButton.Visible = UpdateService.Instance.PromoInfo != null && UpdateService.Instance.IsPromoAcknowledged();
        }
    }

    protected override void OnBoundsChanged()
    {
        // Timecode takes the full width
        _timecodeText.Frame = new Rectangle(0, 0, Bounds.Width, 30);

        // Progress and tempo labels
        _progressLabel.Frame = new Rectangle(8, 29, Bounds.Width - 16, 20);
        _tempoLabel.Frame = new Rectangle(8, 27, Bounds.Width - 16, 20);

        // Buttons are stacked right to left at the bottom, each 20 pixels square. A hidden button
        // still gets a frame at the current xPos but uses no slot. For example, at width 400 with
        // promo hidden and update visible, promo and update both sit at 375 and blog at 350.
        double xPos = Bounds.Width - 25;

        // Buttons on right side
        _promoButton.Frame = new Rectangle(xPos, Bounds.Height - 25, 20, 20);
        if (_promoButton.Visible)
            xPos -= 25;
        _updateButton.Frame = new Rectangle(xPos, Bounds.Height - 25, 20, 20);
        if (_updateButton.Visible)
            xPos -= 25;
        _blogButton.Frame = new Rectangle(xPos, Bounds.Height - 25, 20, 20);
        if (_blogButton.Visible)
            xPos -= 25;

        // Status strip along the bottom
        _statusStrip.Frame = new Rectangle(0, Bounds.Height - _statusStrip.GetDotSize().Height, Bounds.Width, _statusStrip.GetDotSize().Height);
        // The three overlay labels fill the whole bar and are centred in it, on top of the regular
        // labels they replace.
        _actionListLabel.Frame = Bounds;
        _actionListHintLabel.Frame = Bounds;
        _systemStatusLabel.Frame = Bounds;

        base.OnBoundsChanged();
    }

    /// <summary>
    /// Each animation tick, which WantsAnimationTimer enables, asks the host to refresh its musical
    /// position.
    /// </summary>
    protected override void OnAnimationTimer()
    {
        HostController.GetInstance().UpdateMusicalPosition();
    }

    public string GetSearchText()
    {
        return _searchText;
    }

    void SetSearchText(string s)
    {
        _searchText = s;
    }

    /// <summary>
    /// The row count is the time signature numerator, so 3/4 gives 3 rows. It is 0 when there is no
    /// transport.
    /// </summary>
    int IRowSource.GetRowCount()
    {
        var transport = HostController.GetInstance().GetAudioEngine().GetTransport();
        if (transport == null)
            return 0;
        else
            return transport.GetTimeSignature().TimeSigNumerator;
    }

    int IRowSource.GetActiveRow()
    {
        var transport = HostController.GetInstance().GetAudioEngine().GetTransport();
        if (transport == null)
            return -1;

        var info = transport.GetTimeSignature();
        // The value is (PpqPosition - BarStartPpq) * TimeSigDenominator / 4.0, cast to int by truncation. For example, (2.5 - 0)
        // * 4 / 4.0 = 2.5, which returns 2.
        double percent = (info.PpqPosition - info.BarStartPpq) * info.TimeSigDenominator / 4.0;
        // While the transport state is 0, no row is active, even though the position was already
        // computed above.
        if (transport.GetTransportState() == 0)
            return -1;
        // In 6/8, a position 1.75 quarter notes past the bar start gives 1.75 * 8 / 4 = 3.5, which
        // truncates to row 3.
        return (int)(percent);
    }

    /// <summary>
    /// UpdateButtonVisibility runs first so the action-list labels appear before the popup opens.
    /// RepeatLastCommand and None are filtered out of the list.
    /// </summary>
    public void ShowCommandPopup()
    {
        UpdateButtonVisibility();

        // Create command list
        var list = new CommandItemAdapter(_quickController);

        // Get command bindings
        IEnumerable<QuickController.KeyBinding> commands =
            from x in QuickController.GetCommandBindings()
            where x.command != QuickController.Command.RepeatLastCommand && x.command != QuickController.Command.None
            select x;

        // Fill it
        list.TextSelector = (x) => x.label;
        // The query is deferred, so it is enumerated once here and again by FindFirstIndex below.
        // Both passes see the same filtered bindings.
        list.Items.AddRange(commands);
        list.ItemClickHandler = OnCommandClicked;

        // Show it
        _actionListPopupWindow = new CommandPopup(this, Localizer.Localize(StringTable2.cca(-1952175238)), list, _quickController.IsEnabled());
        // Preselects the binding whose command is the quick controller's EnterKeyCommand.
        _actionListPopupWindow.SetSelectedIndex(EnumerableExtensions.FindFirstIndex(commands, x => x.command == AppHost.Shell.QuickController.EnterKeyCommand));
        _actionListPopupWindow.Anchor(this, Gravity.Bottom);
        _actionListPopupWindow.Track();
    }

    /// <summary>
    /// If no popup is open, the call only refreshes visibility.
    /// </summary>
    void EndActionList()
    {
        if (_actionListPopupWindow != null)
        {
            _actionListPopupWindow.EndTrack(0);
            _actionListPopupWindow = null;
        }

        UpdateButtonVisibility();
    }

    /// <summary>
    /// Refreshes only the update and blog buttons, then re-runs layout so the right-hand slots
    /// close up around hidden buttons.
    /// </summary>
    void OnToolbarVisibilityChanged()
    {
        _updateButton.Visible = UpdateService.Instance.IsUpdateAvailable();
        _blogButton.Visible = UpdateService.Instance.HasUnacknowledgedBlog();

        OnBoundsChanged();
    }


    void OnPromoInfoChanged()
    {
        UpdatePromoButton();
        OnBoundsChanged();
    }
    /// <summary>
    /// Expanded opens the command popup when ShowMenu is set; otherwise it only swaps in the
    /// action-list labels. Normal closes the list, and History only refreshes visibility. Other
    /// modes are ignored.
    /// </summary>
    void OnStateChanged()
    {
        switch (_quickController.GetMode())
        {
            case QuickControllerAction.Expanded:
                if (AppHost.Shell.QuickController.ShowMenu)
                {
                    ShowCommandPopup();
                }
                else
                {
                    UpdateButtonVisibility();
                }
                break;

            case QuickControllerAction.Normal:
                EndActionList();
                break;

            case QuickControllerAction.History:
                UpdateButtonVisibility();
                break;
        }
    }

    /// <summary>
    /// The timer is stopped so it does not fire again. Emptying the text lets
    /// UpdateButtonVisibility bring back the normal labels.
    /// </summary>
    void ClearStatus(Timer timer)
    {
        _statusClearTimer.Stop();
        _systemStatusLabel.Text = string.Empty;
        UpdateButtonVisibility();
    }

    /// <summary>
    /// The input passed here is whatever SetSearchText last stored, and only the popup's
    /// OnTrackingFinished calls SetSearchText.
    /// </summary>
    void OnCommandClicked(QuickController.KeyBinding binding)
    {
        _quickController.SetInput(GetSearchText());
        _quickController.RunCommand(binding.command);
    }

    /// <summary>
    /// A list popup that sends keystrokes to the owner's quick controller. When the popup is
    /// created with a keypad, keypad presses take the same path.
    /// </summary>
    sealed class CommandPopup : ListPopup
    {
        TransportBar _owner;

        public CommandPopup(TransportBar owner, string title, IListProvider list, bool showKeypad) : base(title, list)
        {
            _owner = owner;
            (Client as CompositedHost).KeyboardFilter = OnKeyboardFilter;
            if (showKeypad)
            {
                SetTrailerView(new NumericKeypad()
                {
                    GravityOverride = Gravity.Bottom,
                    KeyPressed = OnKeypadKey,
                });
            }
        }

        /// <summary>
        /// Every other key goes to the quick controller, and its handled flag decides whether the
        /// popup consumes the key.
        /// </summary>
        bool OnKeyboardFilter(Key key)
        {
            // Let the list handle the enter key
            if (key.EventKind == KeyEventKind.KeyDown && key.KeyCode == 13)
                return false;

            bool handled;
            _owner._quickController.HandleKey(key, out handled);
            return handled;
        }

        public override void OnTrackingStarted()
        {
            base.OnTrackingStarted();
        }

        /// <summary>
        /// Saves the controller's input as the owner's search text, then clears the owner's
        /// reference before switching to Normal. A later EndActionList therefore skips EndTrack on
        /// this popup.
        /// </summary>
        public override void OnTrackingFinished()
        {
            _owner.SetSearchText(_owner._quickController.GetInput());
            _owner._actionListPopupWindow = null;
            _owner._quickController.SetMode(QuickControllerAction.Normal);
            base.OnTrackingFinished();
        }

        /// <summary>
        /// Keypad keys take the same path as keyboard keys, but the handled flag is ignored.
        /// </summary>
        void OnKeypadKey(Key key)
        {
            bool handled;
            _owner._quickController.HandleKey(key, out handled);
        }
    }

    /// <summary>
    /// One list row: a key label 22 pixels wide, a title that stretches, and a command label 30
    /// pixels wide.
    /// </summary>
    sealed class CommandItemView : LinearLayout
    {
        Label _titleLabel;
        Label _keyLabel;
        Label _commandLabel;

        public CommandItemView() : base(Orientation.Horizontal)
        {
            Background = new SelectDrawable(new[]
            {
                new StyleSelector<IDrawable>.Option(ControlState.Selected, ControlState.Selected, GuiTheme.InputImage),
            });

            InitSubViews = new View[]
            {
                _keyLabel = new Label()
                {
                    Width = 22,
                    Height = -1,
                    Text = StringTable2.cca(-1952099202),
                    TextColor = new SelectColor(GuiTheme.IconColor, null, GuiTheme.IconColor, null, null),
                    Gravity = Gravity.Center,
                    GravityOverride = Gravity.CenterVertical,
                    Padding = new EdgeInsets(0, 0, 0, 0),
                    Multiline = false,
                    Font = new Font(GuiTheme.GetDefaultFontName(), 11, false),
                },
                _titleLabel = new Label()
                {
                    Width = -1,
                    Height = -1,
                    Text = StringTable2.cca(-1952099202),
                    TextColor = new SelectColor(GuiTheme.IconColor, null, GuiTheme.BackdropColor, null, null),
                    Gravity = Gravity.Left | Gravity.CenterVertical,
                    Padding = new EdgeInsets(10, 0, 0, 0),
                    Multiline = false,
                },
                _commandLabel = new Label()
                {
                    Width = 30,
                    Height = -1,
                    TextColor = new SelectColor(GuiTheme.IconColor, null, GuiTheme.BackdropColor, null, null),
                    Gravity = Gravity.Right | Gravity.CenterVertical,
                    GravityOverride = Gravity.CenterVertical,
                    Padding = new EdgeInsets(0, 0, 10, 0),
                    Multiline = false,
                    Font = new Font(GuiTheme.GetDefaultFontName(), 11, false),
                },
            };
        }

        /// <summary>
        /// The selection image starts 22 pixels in and is 20 pixels narrower, so the key column
        /// stays unhighlighted.
        /// </summary>
        protected override void OnDraw(DrawingContext ctx)
        {
            // Draw the selection beside the key column
            if (StateSelected)
            {
                var rect = Bounds;
                rect.Left += 22;
                rect.Width -= 20;
                ctx.DrawDrawable(GuiTheme.InputImage, rect, ControlState.Normal);
            }
            base.OnDraw(ctx);
        }

        public void Bind(QuickController controller, QuickController.KeyBinding binding)
        {
            // A null from the key's ToString is shown as an empty string.
            _keyLabel.Text = binding.key.ToString() ?? string.Empty;
            _titleLabel.Text = binding.label;
            _commandLabel.Text = controller.GetCommandDisplay(binding.command);
        }
    }

    sealed class CommandItemAdapter : TextListView<QuickController.KeyBinding>
    {
        QuickController _controller;

        public CommandItemAdapter(QuickController controller)
        {
            _controller = controller;
        }

        /// <summary>
        /// Reuses a recycled row when the list offers one, otherwise creates a new row. Bind
        /// overwrites all three labels, so a reused row keeps no old text.
        /// </summary>
        public override View GetItemView(QuickController.KeyBinding item)
        {
            var result = List.GetReusableView<CommandItemView>();
            if (result == null)
                result = new CommandItemView();
            result.Bind(_controller, item);
            return result;
        }
    }

    /// <summary>
    /// Folds a burst of queued file names into one status message, shown once per posted callback.
    /// </summary>
    sealed class MessageBatcher
    {
        public List<string> pendingFiles;
        public TransportBar owner;

        /// <summary>
        /// The first call in a burst creates the list and posts Flush. Later calls before the flush
        /// only append to the list.
        /// </summary>
        internal void Queue(string file)
        {
            if (pendingFiles != null)
            {
                pendingFiles.Add(file);
                return;
            }

            pendingFiles = new List<string>() { file };
            GuiKit.PostedCallback.Invoke(Flush);
        }

        internal void Flush()
        {
            if (pendingFiles == null)
                return;

            // A single file shows its name without the extension.
            if (pendingFiles.Count == 1)
            {
                owner.ShowStatus(string.Format(StringTable2.cca(-1952176239), System.IO.Path.GetFileNameWithoutExtension(pendingFiles[0])), LogLevel.Info);
            }
            else
            {
                int primaryCount = pendingFiles.Count(x => GetLowerExtension(x) == StringTable2.cca(-1952080634));
                int secondaryCount = pendingFiles.Count(x => GetLowerExtension(x) == StringTable2.cca(-1952089630));
                // When exactly one file has the first extension and every other file has the
                // second, the message names that file and counts the rest. For example, one
                // primary and three secondary files give a count of 3 and the plural format. Two
                // primaries fall back to the total count.
                if (primaryCount == 1 && primaryCount + secondaryCount == pendingFiles.Count)
                {
                    string primary = pendingFiles.First(x => GetLowerExtension(x) == StringTable2.cca(-1952080634));
                    if (secondaryCount == 1)
                        owner.ShowStatus(string.Format(Localizer.Localize(StringTable2.cca(-1952176255)), System.IO.Path.GetFileNameWithoutExtension(primary), secondaryCount), LogLevel.Info);
                    else
                        owner.ShowStatus(string.Format(Localizer.Localize(StringTable2.cca(-1952176214)), System.IO.Path.GetFileNameWithoutExtension(primary), secondaryCount), LogLevel.Info);
                }
                else
                {
                    owner.ShowStatus(string.Format(StringTable2.cca(-1952177074), pendingFiles.Count), LogLevel.Info);
                }
            }

            // Clearing the list makes the next Queue start a new burst and post a new Flush.
            pendingFiles = null;
        }
    }
}
