/*
 * Builds a horizontal metronome toolbar that shows and edits the current song's time signature,
 * tempo, click on/off and click gain. The constructor lays out the child views, hands the preset
 * lists to the host controller and calls SetSession, which also reruns whenever the host switches
 * documents. SetSession moves event subscriptions from the old song to the new one and refreshes
 * every display. Button clicks, popups, dialogs and arrow keys write into the song's Metronome,
 * whose change events flow back into the Invalidate methods that redraw the buttons. Most handlers
 * do nothing while no song is attached.
 */
using GuiKit;
using GuiKit.Composited;
using System;
using System.Collections.Generic;
using System.Linq;

sealed class MetronomeToolbar : LinearLayout, IBindingHost, ITitled
{
    #region Metronome
    private Button m_btnSignature;
    private Button m_btnTempo;
    private View m_tempoSpinButtons;
    private ValueSlider m_numTempo;
    private Button m_btnBeat;
    private ValueSlider2 m_gainSlider;

    /// <summary>
    /// Lists edited through the popups' Apply and Remove buttons; PresetTsOk seeds each one with
    /// defaults only while it is empty and re-sorts them.
    /// </summary>
    [Configurable("timeSignaturePresets")]
    public List<TimeSignature2> TimeSignaturePresets = new List<TimeSignature2>();

    [Configurable("tempoPresets")]
    public List<int> TempoPresets = new List<int>();

    /// <summary>
    /// The song whose metronome is shown; null means none is attached, and most members check for
    /// that before touching it. Only SetSession changes it.
    /// </summary>
    private SongProject JamCore;

    public MetronomeToolbar() : base(Orientation.Horizontal)
    {
        AutomationGroup = true;
        AutomationId = Messages.MetronomeAutomationId;
        HostController.GetInstance().RegisterPersistedObject(Messages.MetronomePersistKey, this);
        HostController.GetInstance().GetAudioEngine();
        // The toolbar starts hidden.
        Gone = true;
        Width = -1;
        Height = 30;
        Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true);
        Gravity = Gravity.Center;
        InitSubViews = new View[]
        {
            new LinearLayout(Orientation.Horizontal)
            {
                Gravity = Gravity.Center,
                Spacing = 10,
                Width = -2,
                Height = -1,
                Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true),
                RenderMode = RenderMode.Cached,
                InitSubViews = new View[]
                {
                    m_btnSignature = new ValidatedButton(Messages.MenuEmpty)
                    {
                        AutomationId = Messages.SignatureAutomationId,
                        TrackPopup = m_btnSignature_Track,
                        TooltipInfo = new TooltipInfo(Localizer.Localize(Messages.SignatureTooltipTitle), Localizer.Localize(Messages.SignatureTooltipText)),
                        Tag = new IndexSelection(new int[] { 13, 3, 1, 2 }),
                        Validator = TimeSigValidation,
                    },
                    new View()
                    {
                        AutomationHidden = true,
                        Width = 1,
                        Height = 20,
                        Background = new Color(GuiTheme.SuccessColor, 0.2f),
                        MarginLeft = 3,
                        MarginRight = 3,
                    },
                    m_btnTempo = new ValidatedButton(Messages.MenuEmpty)
                    {
                        AutomationId = Messages.TempoAutomationId,
                        TrackPopup = m_btnTempo_Track,
                        TooltipInfo = new TooltipInfo(Localizer.Localize(Messages.TempoTooltipTitle), Localizer.Localize(Messages.TempoTooltipText)),
                        Tag = new IndexSelection(new int[] { 12, 6, 4, 5 }),
                        Validator = Num_Input,
                    },
                    m_tempoSpinButtons = new LinearLayout(Orientation.Horizontal)
                    {
                        Width = -2,
                        Height = -2,
                        InitSubViews = new View[]
                        {
                            new Button(string.Empty)
                            {
                                AutomationId = Messages.TempoDownAutomationId,
                                AccessibilityText = Localizer.Localize(Messages.TempoDown),
                                Image = SelectDrawable.NormalPressed(Messages.TempoDownImage, Messages.TempoDownPressedImage),
                                Width = 24,
                                Height = 24,
                                AutoRepeat = true,
                                Click = DecrementTempo,
                                TakesFocus = false,
                                TooltipInfo = new TooltipInfo(Localizer.Localize(Messages.TempoDown), Localizer.Localize(Messages.TempoDownTooltipText)),
                                Tag = new IndexSelection(new int[] { 8 }),
                            },
                            new Button(string.Empty)
                            {
                                AutomationId = Messages.TempoUpAutomationId,
                                AccessibilityText = Localizer.Localize(Messages.TempoUp),
                                Image = SelectDrawable.NormalPressed(Messages.TempoUpImage, Messages.TempoUpPressedImage),
                                Width = 24,
                                Height = 24,
                                AutoRepeat = true,
                                Click = IncrementTempo,
                                TakesFocus = false,
                                TooltipInfo = new TooltipInfo(Localizer.Localize(Messages.TempoUp), Localizer.Localize(Messages.TempoUpTooltipText)),
                                Tag = new IndexSelection(new int[] { 7 }),
                            },
                        }
                    },
                    m_numTempo = new ValueSlider()
                    {
                        AutomationId = Messages.TempoSliderAutomationId,
                        MarginTop = 3,
                        ValueChanged = TempoSlider_ValueChanged,
                        TooltipInfo = new TooltipInfo(Localizer.Localize(Messages.TempoSliderTooltipTitle), Localizer.Localize(Messages.TempoTooltipText)),
                        Tag = new IndexSelection(new int[] { 9 }),
                    },
                    new View()
                    {
                        AutomationHidden = true,
                        Width = 1,
                        Height = 20,
                        Background = new Color(GuiTheme.SuccessColor, 0.2f),
                        MarginLeft = 3,
                        MarginRight = 3,
                    },
                    m_btnBeat = new Button(string.Empty)
                    {
                        AutomationId = Messages.PlayAutomationId,
                        AccessibilityText = Messages.PlayAccessibilityText,
                        Image = new SelectDrawable(
                            new ImageDrawable(Messages.PlayImage, Gravity.Center),
                            null,
                            null,
                            new ImageDrawable(Messages.PlayCheckedImage, Gravity.Center),
                            null,
                            new ImageDrawable(Messages.PlayImage, Gravity.Center, Color.White),
                            new ImageDrawable(Messages.PlayCheckedImage, Gravity.Center, Color.White),
                            null,
                            null),
                        Width = 24,
                        Height = 24,
                        Background = new SelectDrawable(null, GuiTheme.ButtonDrawable, null, null, null, GuiTheme.InputImage, null, null, null),
                        Click = PlayMetronome,
                        TooltipInfo = new TooltipInfo(Localizer.Localize(Messages.PlayTooltipTitle), Localizer.Localize(Messages.PlayTooltipText)),
                        Tag = new IndexSelection(new int[] { 0 }),
                    },
                    m_gainSlider = new ValueSlider2()
                    {
                        ValueChanged = SoundsGain_ValueChanged,
                        TooltipInfo = new TooltipInfo(Localizer.Localize(Messages.VolumeTooltipTitle), Localizer.Localize(Messages.VolumeTooltipText)),
                        Tag = new IndexSelection(new int[] { 10 }),
                    },
                }
            }
        };
        // Integer mode matches the int tempo that TempoSlider_ValueChanged writes back; the gain
        // slider uses a gain scale instead.
        m_numTempo.SetValueTipEnabled(false);
        m_numTempo.SetKind(SliderMode.Integer);
        m_gainSlider.UseGainScale();
        // The host reads the preset lists through these callbacks, which return the live lists
        // rather than copies, so additions and removals made here are visible to it.
        HostController.GetInstance().IndexListProvider = Pres_PresetTempo;
        HostController.GetInstance().ListProvider = Pres_PresetTimeSig;
        // The toolbar shows the current song's metronome.
        HostController.GetInstance().AddDocumentSwitchedHandler(previous => SetSession(HostController.GetInstance().GetCurrentSong()));
        // Attaches to the song that is current now; with none, SetSession still runs the
        // Invalidate methods so the toolbar shows its empty state.
        SetSession(HostController.GetInstance().GetCurrentSong());
    }

    public override void OnContextMenu(PointerKind pointerKind, View fromView, Vector? pos)
    {
        // The beat item is enabled only while a song is attached, shows its check from the audio
        // engine's Customized flag, and toggles through TrackBeat_Selected.
        Menu menu = new Menu(null)
        {
            InitItems = new MenuBase[]
            {
                new MenuItem(Localizer.Localize(Messages.MenuHelp), Urls.HelpMetronome),
                new MenuItem(Localizer.Localize(Messages.EditMenuBeat), null)
                {
                    Enabled = JamCore != null,
                    Checked = HostController.GetInstance().GetAudioEngine().Customized,
                    Clicked = TrackBeat_Selected
                },
                new MenuSeparator(),
                new PluginsMenuItem()
            }
        };
        // Without a pointer position the menu opens at the toolbar's centre.
        TrackPopupMenu(menu, pos ?? Bounds.Center, pointerKind);
    }

    /// <summary>
    /// Keeps the play button and gain slider in step with the metronome; it runs from SetSession
    /// and on each StateChanged event. With no song the button is unchecked and disabled and the
    /// gain shows 1.
    /// </summary>
    void InvalidateBeatIcon()
    {
        if (JamCore != null)
        {
            m_btnBeat.StateChecked = JamCore.Metronome.GetSoundsEnabled();
            m_btnBeat.StateDisabled = false;
            m_gainSlider.SetValue(JamCore.Metronome.GetSoundsGain());
        }
        else
        {
            m_btnBeat.StateChecked = false;
            m_btnBeat.StateDisabled = true;
            m_gainSlider.SetValue(1);
        }
    }

    bool EnablePlayback()
    {
        // Playback is allowed only when an output port named "none" exists and at least one of its
        // channels has an assignment under the current driver name; otherwise the user gets a
        // warning and false is returned.
        var audioDevice = HostController.GetInstance().GetAudioEngine().AudioOutputPorts.FirstOrDefault(x => x.Name == "none");
        if (audioDevice != null && audioDevice.GetChannels().Any(x => x.GetAssignments(HostController.GetInstance().GetAudioEngine().GetAudioDriverName()).Any()))
            return true;

        MessageBox.Information(Localizer.Localize(Messages.WarnMetronomeNeedsAudio));
        return false;
    }

    /// <summary>
    /// Validator for typed signature text. A JSON parse failure becomes an
    /// InvalidOperationException with a localized message, as does a parsed but invalid signature;
    /// a valid one is applied to the metronome before returning true. It never returns false.
    /// </summary>
    bool TimeSigValidation(string str)
    {
        TimeSignature2 ts;
        try
        {
            ts = TimeSignature2.ParseJson(str);
        }
        catch (Exception)
        {
            throw new InvalidOperationException(Localizer.Localize(Messages.ErrorInvalidTimeSignature));
        }

        if (!ts.IsValid())
        {
            throw new InvalidOperationException(Localizer.Localize(Messages.ErrorTimeSignatureNotValid));
        }

        JamCore.Metronome.TimeSignature = ts;
        return true;
    }

    /// <summary>
    /// Seeds either list with defaults only when it is empty, then sorts both. Signatures order by
    /// denominator, then numerator: any entry with denominator 4 precedes any with denominator 8,
    /// and within denominator 8 a numerator of 3 comes before 6. Tempos sort ascending, so a
    /// user-added 100 lands between 96 and 108.
    /// </summary>
    void PresetTsOk()
    {
        if (TimeSignaturePresets.Count == 0)
        {
            TimeSignaturePresets.AddRange(new TimeSignature2[]
            {
                new TimeSignature2(2, 2),
                new TimeSignature2(4, 2),
                new TimeSignature2(2, 4),
                new TimeSignature2(3, 4),
                new TimeSignature2(4, 4),
                new TimeSignature2(3, 8),
                new TimeSignature2(6, 8),
                new TimeSignature2(9, 8),
                new TimeSignature2(12, 8),
            });
        }
        if (TempoPresets.Count == 0)
        {
            TempoPresets.AddRange(new int[]
            {
                60,
                96,
                108,
                120,
                140
            });
        }
        // Sorting runs on every popup open, so presets added since the last open are put back in
        // order.
        TimeSignaturePresets.Sort((a, b) => a.Denominator == b.Denominator ? a.Numerator - b.Numerator : a.Denominator - b.Denominator);
        TempoPresets.Sort();
    }

    /// <summary>
    /// Runs on TimeSignatureChanged and from SetSession; with no song the button shows the empty
    /// text.
    /// </summary>
    void InvalidateTS()
    {
        if (JamCore == null)
        {
            m_btnSignature.Text = Messages.MenuEmpty;
            return;
        }
        m_btnSignature.Text = JamCore.Metronome.TimeSignature.ToString();
    }

    /// <summary>
    /// Runs on tempo changes and on session-controller changes. When the controller is not at its
    /// root item, the button is blanked and the slider is left untouched; only at the root are both
    /// updated from the metronome tempo.
    /// </summary>
    void InvalidateTempo()
    {
        if (JamCore == null)
        {
            m_btnTempo.Text = Messages.MenuEmpty;
            return;
        }
        if (!JamCore.GetSessionController().IsRootItem())
        {
            m_btnTempo.Text = Messages.MenuEmpty;
        }
        else
        {
            m_btnTempo.Text = string.Format(Messages.TempoButtonFormat, JamCore.Metronome.Tempo);
            m_numTempo.TrySetValue(JamCore.Metronome.Tempo);
        }
    }

    /// <summary>
    /// Opens a filterable list of signature presets with the current one selected; picking an item
    /// sets it on the metronome. Returns true even when no song is attached and nothing is shown.
    /// </summary>
    bool m_btnSignature_Track()
    {
        if (JamCore == null)
            return true;

        // Defaults and sort order must be in place before the list is filled.
        PresetTsOk();

        var picker = new PopupListSelector<TimeSignature2>();
        picker.SetFilterText(Localizer.Localize(Messages.TimeSigFilter));
        picker.SetItemText(ts => ts.ToString());
        picker.SetItemAction(ts => JamCore.Metronome.TimeSignature = ts);
        picker.AddItems(TimeSignaturePresets);
        picker.SelectItem(JamCore.Metronome.TimeSignature);

        LinearLayout buttons = new LinearLayout(Orientation.Horizontal)
        {
            Width = -1,
            Height = -2,
            Background = GuiTheme.ButtonFaceColor,
            Padding = new EdgeInsets(5, 6, 5, 4),
            Spacing = 5,
            InitSubViews = new View[]
            {
                new AccentButton(Localizer.Localize(Messages.Apply))
                {
                    Width = -1,
                    Click = () =>
                    {
                        // The popup is closed before the modal dialog in AddTS opens.
                        PopupWindow.Current.EndTrack(0);
                        AddTS();
                    }
                },
                new AccentButton(Localizer.Localize(Messages.TimeSigRemove))
                {
                    Width = -1,
                    Click = () =>
                    {
                        // The selection is read while the popup is still open; removing a value
                        // that is not in the list leaves the list unchanged.
                        var v = picker.GetSelectedItem();
                        PopupWindow.Current.EndTrack(0);
                        TimeSignaturePresets.Remove(v);
                    }
                }
            }
        };
        picker.SetAnchorView(buttons);
        picker.ShowPopup(m_btnSignature, Gravity.Bottom);
        return true;
    }

    /// <summary>
    /// Same popup over tempo presets. It is skipped when no song is attached or the session
    /// controller is away from its root item, matching the blank display InvalidateTempo shows
    /// then.
    /// </summary>
    bool m_btnTempo_Track()
    {
        if (JamCore == null || !JamCore.GetSessionController().IsRootItem())
            return true;

        PresetTsOk();

        var picker = new PopupListSelector<int>();
        picker.SetFilterText(Localizer.Localize(Messages.TempoFilter));
        picker.SetItemText(t => string.Format(Messages.TempoButtonFormat, t));
        picker.SetItemAction(t => JamCore.Metronome.Tempo = t);
        picker.AddItems(TempoPresets);
        picker.SelectItem(JamCore.Metronome.Tempo);

        LinearLayout buttons = new LinearLayout(Orientation.Horizontal)
        {
            Width = -1,
            Height = -2,
            Background = GuiTheme.ButtonFaceColor,
            Padding = new EdgeInsets(5, 6, 5, 4),
            Spacing = 5,
            InitSubViews = new View[]
            {
                new AccentButton(string.Format(Localizer.Localize(Messages.Apply), JamCore.Metronome.Tempo))
                {
                    Width = -1,
                    Click = () =>
                    {
                        PopupWindow.Current.EndTrack(0);
                        AddTempo();
                    },
                },
                new AccentButton(Localizer.Localize(Messages.TimeSigRemove))
                {
                    Width = -1,
                    Click = () =>
                    {
                        var v = picker.GetSelectedItem();
                        PopupWindow.Current.EndTrack(0);
                        TempoPresets.Remove(v);
                    }
                }
            }
        };
        picker.SetAnchorView(buttons);
        picker.ShowPopup(m_btnTempo, Gravity.Bottom);
        return true;
    }

    /// <summary>
    /// Shows a modal dialog seeded with the current signature. On confirm, the value is added to
    /// the presets unless Contains already finds it, and is then applied; cancelling changes
    /// nothing.
    /// </summary>
    void AddTS()
    {
        SizeDialog dialog = new SizeDialog();
        dialog.SetValue(JamCore.Metronome.TimeSignature);
        if (!dialog.DoModal())
            return;
        if (!TimeSignaturePresets.Contains(dialog.GetValue()))
            TimeSignaturePresets.Add(dialog.GetValue());
        JamCore.Metronome.TimeSignature = dialog.GetValue();
    }

    /// <summary>
    /// Same flow for tempo. Confirming 120 when 120 is already a preset only sets the tempo, while
    /// 100 is also appended and sorted into place on the next popup open.
    /// </summary>
    void AddTempo()
    {
        IntegerInputDialog2 tw = new IntegerInputDialog2();
        tw.SetValue(JamCore.Metronome.Tempo);
        if (!tw.DoModal())
            return;
        if (!TempoPresets.Contains(tw.GetValue()))
            TempoPresets.Add(tw.GetValue());
        JamCore.Metronome.Tempo = tw.GetValue();
    }

    public SongProject GetSession()
    {
        return JamCore;
    }

    /// <summary>
    /// Handlers are detached from the old song before the field is replaced; otherwise its
    /// metronome and controller would keep calling the Invalidate methods after a switch. All three
    /// displays are then refreshed, including when session is null.
    /// </summary>
    public void SetSession(SongProject session)
    {
        if (JamCore != null)
        {
            JamCore.Metronome.TimeSignatureChanged -= InvalidateTS;
            JamCore.Metronome.TempoChanged -= InvalidateTempo;
            JamCore.Metronome.StateChanged -= InvalidateBeatIcon;
            JamCore.GetSessionController().RemoveChanged(InvalidateTempo);
        }
        JamCore = session;
        if (JamCore != null)
        {
            JamCore.Metronome.TimeSignatureChanged += InvalidateTS;
            JamCore.Metronome.TempoChanged += InvalidateTempo;
            JamCore.Metronome.StateChanged += InvalidateBeatIcon;
            JamCore.GetSessionController().AddChanged(InvalidateTempo);
        }
        InvalidateTS();
        InvalidateTempo();
        InvalidateBeatIcon();
    }
    #endregion
    #region 编辑
    /// <summary>
    /// Lists every descendant view that can take focus, in the order AllSubViews yields them; Tab
    /// and arrow navigation step through this sequence.
    /// </summary>
    public IEnumerable<View> GetFocusableViews()
    {
        return AllSubViews(false).Where(a => { return a.TakesFocus; });
    }

    /// <summary>
    /// Tab, Shift+Tab, Left and Right move focus to the neighbouring focusable view and consume the
    /// key. Up and Down on the tempo button step the tempo by one within 30 to 300, but they leave
    /// tofocus null, so the key still reaches the base handler.
    /// </summary>
    protected override bool OnPreviewKeyEvent(View source, Key key)
    {
        if (key.EventKind == KeyEventKind.Down)
        {
            View tofocus = null;
            switch (key.KeyCode)
            {
                case (int)KeyCode.Tab:
                    {
                        if (Keyboard.IsKeyPressed((int)KeyCode.Shift))
                            tofocus = EnumerableExtensions2.ElementBefore(GetFocusableViews(), FocusedView);
                        else
                            tofocus = EnumerableExtensions2.ElementAfter(GetFocusableViews(), FocusedView);
                        break;
                    }
                case (int)KeyCode.Left:
                    {
                        tofocus = EnumerableExtensions2.ElementBefore(GetFocusableViews(), FocusedView);
                        break;
                    }
                case (int)KeyCode.Right:
                    {
                        tofocus = EnumerableExtensions2.ElementAfter(GetFocusableViews(), FocusedView);
                        break;
                    }
                case (int)KeyCode.Up:
                    {
                        if (FocusedView == m_btnTempo)
                        {
                            if (JamCore != null && JamCore.Metronome.Tempo < 300)
                                JamCore.Metronome.Tempo++;
                        }
                        break;
                    }
                case (int)KeyCode.Down:
                    {
                        if (FocusedView == m_btnTempo)
                        {
                            if (JamCore != null && JamCore.Metronome.Tempo > 30)
                                JamCore.Metronome.Tempo--;
                        }
                        break;
                    }
            }
            if (tofocus != null)
            {
                tofocus.TakeFocus();
                return true;
            }
        }
        return base.OnPreviewKeyEvent(source, key);
    }

    /// <summary>
    /// Remembers the child that last received focus so TakeFocus can return there; before any child
    /// has had focus, the tempo button is used.
    /// </summary>
    View m_focused;
    public override void OnChildFocus(View child)
    {
        m_focused = child;
        base.OnChildFocus(child);
    }

    public override bool TakeFocus()
    {
        if (m_focused != null)
            m_focused.TakeFocus();
        else
            m_btnTempo.TakeFocus();
        return true;
    }
    #endregion

    #region ITitled, IBindingHost

    string ITitled.GetTitle() { return Messages.MetronomeTitle; }

    bool IBindingHost.KeepsBindingObject() { return false; }

    /// <summary>
    /// Exposes the attached song's metronome as the binding object.
    /// </summary>
    object IBindingHost.GetBindingObject() { return JamCore.Metronome; }

    /// <summary>
    /// Typed text on the tempo button is handed to the slider's IDocumentPanel handling.
    /// </summary>
    bool Num_Input(string str)
    {
        return ((IDocumentPanel)m_numTempo).AcceptTypedText(str);
    }

    /// <summary>
    /// The tempo buttons auto-repeat, and each step stops at the bounds: at 30 a decrement does
    /// nothing, and at 300 an increment does nothing.
    /// </summary>
    void DecrementTempo()
    {
        if (JamCore != null)
        {
            if (JamCore.Metronome.Tempo > 30)
                JamCore.Metronome.Tempo--;
        }
    }

    void IncrementTempo()
    {
        if (JamCore != null)
        {
            if (JamCore.Metronome.Tempo < 300)
                JamCore.Metronome.Tempo++;
        }
    }

    /// <summary>
    /// The slider value is read back and truncated to int before it is stored as the tempo; the
    /// resulting TempoChanged event then updates the button text.
    /// </summary>
    void TempoSlider_ValueChanged(double d)
    {
        if (JamCore != null)
            JamCore.Metronome.Tempo = (int)m_numTempo.GetValue();
    }

    /// <summary>
    /// Toggles clicks. Only switching them on requires EnablePlayback, so switching off always
    /// works. For example, with clicks off and no assigned channel, a warning appears and clicks
    /// stay off.
    /// </summary>
    void PlayMetronome()
    {
        if (JamCore == null)
            return;

        if (!JamCore.Metronome.GetSoundsEnabled() && !EnablePlayback())
            return;

        JamCore.Metronome.SetSoundsEnabled(!JamCore.Metronome.GetSoundsEnabled());
    }

    /// <summary>
    /// The gain is forwarded as a float; nothing is sent without a song.
    /// </summary>
    void SoundsGain_ValueChanged(double d)
    {
        if (JamCore != null)
            JamCore.Metronome.SetSoundsGain((float)d);
    }

    List<int> Pres_PresetTempo()
    {
        return TempoPresets;
    }

    List<TimeSignature2> Pres_PresetTimeSig()
    {
        return TimeSignaturePresets;
    }

    /// <summary>
    /// Flips the metronome's customized flag and refreshes the property window, first with null and
    /// then with the metronome itself.
    /// </summary>
    void TrackBeat_Selected(MenuItem menu)
    {
        if (JamCore != null)
        {
            JamCore.Metronome.SetCustomized(!JamCore.Metronome.IsCustomized());
            AppHost.Shell.PropertyWindowInvalidate(null);
            AppHost.Shell.PropertyWindowInvalidate(JamCore.Metronome);
        }
    }
    #endregion

    /// <summary>
    /// A button that also accepts typed text through IDocumentPanel by passing it to Validator;
    /// with no Validator set, the text is rejected.
    /// </summary>
    private sealed class ValidatedButton : Button, IDocumentPanel
    {
        public Func<string, bool> Validator;

        public ValidatedButton(string text) : base(text)
        {
            Height = 22;
            Width = 60;
            Padding = new EdgeInsets(3, 0, 3, 0);
            Gravity = Gravity.Center;
            Font = GuiTheme.DefaultFont;
            Background = new SelectDrawable(null, GuiTheme.ButtonDrawable, null, null, null, GuiTheme.InputImage, null, null, null);
            TextColor = new SelectColor(GuiTheme.SuccessColor, null, GuiTheme.BackdropColor, null, GuiTheme.BackdropColor);
            Multiline = false;
        }

        bool IDocumentPanel.AcceptTypedText(string text)
        {
            return Validator != null && Validator(text);
        }
    }
}
