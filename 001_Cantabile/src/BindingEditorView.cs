/*
 * Edits one parameter binding as a row of buttons: source object, point, kind and value, then
 * target object, point, kind and value, then mode and notes. The constructor builds the layout and
 * gives each button its popup, click and typed-text handlers. Bind attaches a ParameterBinding,
 * subscribes Refresh and OnStateChanged to it, and redraws at once. OnViewRetired removes both
 * subscriptions and clears the field. The edit handlers only call the binding's setters and never
 * call Refresh themselves, so button text changes only when the binding raises the change
 * notification registered in Bind. Every handler dereferences binding, so Bind must run before any
 * user interaction and nothing may run after retirement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile;
using Cantabile.Core;
using GuiKit;
using GuiKit.Composited;

/// <summary>
/// Acts as a binding host by handing out the bound ParameterBinding, and as a command target
/// provider by sending every command name to the single dispatcher built in the constructor.
/// </summary>
public sealed class BindingEditorView : NavigableListRow, IProvideCommandTarget, IBindingHost, IRetirableView
{
    /// <summary>
    /// Holds one delay preset for command sources: pre-delay, post-delay and the blocking flag. The
    /// value equality lets Distinct merge presets that other bindings already use.
    /// </summary>
    private sealed class BindingSlot
    {
        /// <summary>
        /// Pre-delay value. The source value popup passes it to SetPreDelay.
        /// </summary>
        public int first;

        /// <summary>
        /// Post-delay value. The source value popup passes it to SetPostDelay.
        /// </summary>
        public int second;

        /// <summary>
        /// Blocking flag. The popup passes it to SetBlockingDelay, and ToString appends a suffix
        /// only when it is false.
        /// </summary>
        public bool enabled;

        public BindingSlot(int first, int second, bool enabled)
        {
            this.first = first;
            this.second = second;
            this.enabled = enabled;
        }

        /// <summary>
        /// Orders presets by total delay, and puts the blocking variant first when totals are
        /// equal. For example, (0,0,true) gives 0, (20,0,true) gives 200, (20,20,true) gives 400
        /// and (20,20,false) gives 401. The null entry in the popup is given 1000000, so it always
        /// sorts after every real slot.
        /// </summary>
        public int SortKey()
        {
            return (first + second) * 10 + (enabled ? 0 : 1);
        }

        public override string ToString()
        {
            // Uses the same format entry as Refresh uses for a command source's value button, so
            // the popup row and the button text read alike for equal delays.
            return string.Format(StringTable2.cca(-1952085142), first, second, enabled ? string.Empty : StringTable2.cca(-1952085225));
        }

        public override bool Equals(object obj)
        {
            // Compares all three fields. Distinct in the source value popup relies on this
            // together with GetHashCode.
            return first == ((BindingSlot)obj).first && second == ((BindingSlot)obj).second && enabled == ((BindingSlot)obj).enabled;
        }

        public override int GetHashCode()
        {
            // Equal slots get equal hashes, as Distinct requires. Slots such as (20,0) and (0,20)
            // with the same flag hash alike, but Equals still tells them apart.
            return first.GetHashCode() ^ second.GetHashCode() ^ enabled.GetHashCode();
        }
    }

    /// <summary>
    /// Constructed with this view. GetCommandTarget returns it for any command name.
    /// </summary>
    private CommandDispatcher commandDispatcher;

    /// <summary>
    /// Null until Bind is called and again after OnViewRetired. Every handler and Refresh read it
    /// without a null check.
    /// </summary>
    private ParameterBinding binding;

    /// <summary>
    /// Shows the binding's activity. Only OnStateChanged updates it.
    /// </summary>
    private AnimatedIconView activityIcon;

    private ImageToggleButton enableButton;

    private ImageToggleButton sendButton;

    private MenuButton sourceObjectButton;

    private MenuButton sourcePointButton;

    private MenuButton sourceKindButton;

    private MenuButton sourceValueButton;

    private MenuButton targetObjectButton;

    private MenuButton targetPointButton;

    private MenuButton targetKindButton;

    private MenuButton targetValueButton;

    private MenuButton modeButton;

    private MenuButton notesButton;

    /// <summary>
    /// Kinds offered by the source kind popup, in display order. It differs from targetEventKinds
    /// only in holding NoteSwitch where the target list holds SysEx.
    /// </summary>
    private static readonly MidiControllerEventKind[] sourceEventKinds = new MidiControllerEventKind[]
    {
        MidiControllerEventKind.Controller,
        MidiControllerEventKind.FineController,
        MidiControllerEventKind.ControllerButton,
        MidiControllerEventKind.ControllerNonEdgeButton,
        MidiControllerEventKind.ControllerSwitch,
        MidiControllerEventKind.ProgramChange,
        MidiControllerEventKind.BankedProgramChange,
        MidiControllerEventKind.PitchBend,
        MidiControllerEventKind.ChannelPressure,
        MidiControllerEventKind.Note,
        MidiControllerEventKind.NoteOff,
        MidiControllerEventKind.NoteSwitch,
        MidiControllerEventKind.RpnCoarse,
        MidiControllerEventKind.RpnFine,
        MidiControllerEventKind.NRpnCoarse,
        MidiControllerEventKind.NRpnFine,
        MidiControllerEventKind.MasterVolume,
        MidiControllerEventKind.MasterBalance,
        MidiControllerEventKind.MmcStop,
        MidiControllerEventKind.MmcPlay,
        MidiControllerEventKind.MmcDeferredPlay,
        MidiControllerEventKind.MmcFastForward,
        MidiControllerEventKind.MmcRewind,
        MidiControllerEventKind.MmcRecordPunchIn,
        MidiControllerEventKind.MmcRecordPunchOut,
        MidiControllerEventKind.MmcRecordReady,
        MidiControllerEventKind.MmcPause,
        MidiControllerEventKind.MmcEject,
        MidiControllerEventKind.MmcChase,
        MidiControllerEventKind.MmcReset,
        MidiControllerEventKind.SongSelect,
        MidiControllerEventKind.ClockStart,
        MidiControllerEventKind.ClockContinue,
        MidiControllerEventKind.ClockStop
    };

    /// <summary>
    /// Kinds offered by the target kind popup. SysEx appears only here, and Refresh and
    /// EditTargetValue handle SysEx only on the target side.
    /// </summary>
    private static readonly MidiControllerEventKind[] targetEventKinds = new MidiControllerEventKind[]
    {
        MidiControllerEventKind.Controller,
        MidiControllerEventKind.FineController,
        MidiControllerEventKind.ControllerButton,
        MidiControllerEventKind.ControllerNonEdgeButton,
        MidiControllerEventKind.ControllerSwitch,
        MidiControllerEventKind.ProgramChange,
        MidiControllerEventKind.BankedProgramChange,
        MidiControllerEventKind.PitchBend,
        MidiControllerEventKind.ChannelPressure,
        MidiControllerEventKind.Note,
        MidiControllerEventKind.NoteOff,
        MidiControllerEventKind.SysEx,
        MidiControllerEventKind.RpnCoarse,
        MidiControllerEventKind.RpnFine,
        MidiControllerEventKind.NRpnCoarse,
        MidiControllerEventKind.NRpnFine,
        MidiControllerEventKind.MasterVolume,
        MidiControllerEventKind.MasterBalance,
        MidiControllerEventKind.MmcStop,
        MidiControllerEventKind.MmcPlay,
        MidiControllerEventKind.MmcDeferredPlay,
        MidiControllerEventKind.MmcFastForward,
        MidiControllerEventKind.MmcRewind,
        MidiControllerEventKind.MmcRecordPunchIn,
        MidiControllerEventKind.MmcRecordPunchOut,
        MidiControllerEventKind.MmcRecordReady,
        MidiControllerEventKind.MmcPause,
        MidiControllerEventKind.MmcEject,
        MidiControllerEventKind.MmcChase,
        MidiControllerEventKind.MmcReset,
        MidiControllerEventKind.SongSelect,
        MidiControllerEventKind.ClockStart,
        MidiControllerEventKind.ClockContinue,
        MidiControllerEventKind.ClockStop
    };

    /// <summary>
    /// Builds every child view once. Text and visibility are left empty here and are filled by
    /// Refresh after Bind.
    /// </summary>
    public BindingEditorView()
        : base(ViewKind.Detail)
    {
        // One dispatcher serves all command lookups for this row.
        commandDispatcher = new CommandDispatcher(this);

        // The header row holds the activity icon, enable toggle and send button, aligned
        // bottom-left and indented 31 units.
        var headerLayout = new LinearLayout(Orientation.Horizontal)
        {
            Gravity = Gravity.BottomLeft,
            MarginLeft = 31d
        };
        activityIcon = new AnimatedIconView();
        // The click reads the current enabled state and writes its negation, so each click flips
        // it. Refresh then sets StateChecked from the binding.
        enableButton = new ImageToggleButton(Localizer.Localize(StringTable2.cca(-1952086700)), StringTable2.cca(-1952086709))
        {
            ID = 3,
            Click = () => binding.SetEnabled(!binding.IsEnabled()),
            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952088050)), Localizer.Localize(StringTable2.cca(-1952085187)))
        };
        // The send button pushes the binding's current value. Refresh disables it when there is no
        // current value or the binding cannot bind.
        sendButton = new ImageToggleButton(Localizer.Localize(StringTable2.cca(-1952055517)), StringTable2.cca(-1952085035))
        {
            ID = 4
        };
        // Makes it a plain push button rather than a toggle, so it keeps no checked state.
        sendButton.SetIsToggle(false);
        sendButton.Click = () => binding.SendCurrentValue();
        sendButton.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952085005)), Localizer.Localize(StringTable2.cca(-1952085090)));
        headerLayout.InitSubViews = new View[]
        {
            new IconSpacerView(false),
            activityIcon,
            enableButton,
            sendButton
        };

        // The source object button is draggable. A click opens ShowSourceObjectPopup, and
        // MenuProvider builds its context menu from CreateSourceMenu each time.
        sourceObjectButton = new MenuButton(string.Empty)
        {
            ID = 5,
            Draggable = true,
            OnClick = ShowSourceObjectPopup
        };
        // Shows the drop arrow on the source object button only; no other button here sets it.
        sourceObjectButton.ShowArrow(true);
        sourceObjectButton.MenuProvider = CreateSourceMenu;
        sourceObjectButton.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952085946)), Localizer.Localize(StringTable2.cca(-1952085902)));

        // Refresh changes this layout's column span for targetKindButton, so the layout is kept as
        // ContentView and cast back there.
        var layout = new RootLayout();
        layout.InitSubViews = new View[]
        {
            headerLayout,
            sourceObjectButton,
            sourcePointButton = new MenuButton(string.Empty)
            {
                ID = 6,
                TrackPopup = ShowSourcePointPopup,
                FilterPredicate = ParseSourcePoint,
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952085771)), Localizer.Localize(StringTable2.cca(-1952085792)))
            },
            sourceKindButton = new MenuButton(string.Empty)
            {
                ID = 7,
                TrackPopup = ShowSourceKindPopup,
                Click = EditSourceParameter,
                FilterPredicate = RejectText,
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952085690)), Localizer.Localize(StringTable2.cca(-1952085645)))
            },
            sourceValueButton = new MenuButton(string.Empty)
            {
                ID = 8,
                TrackPopup = () =>
                {
                    // For a command source, the value column offers delay presets instead of a
                    // MIDI value. The lambda returns true when it opened a popup and false when
                    // there is nothing to pick.
                    if (binding.GetSourceBindingInfo().IsCommand)
                    {
                        // Gathers the delay settings of the bindings on the same rack node,
                        // skipping those with both delays zero, because the zero preset is added
                        // below anyway.
                        List<BindingSlot> slots = binding.GetRackNode().GetBindings()
                            .Where(other => other.GetPreDelay() != 0 || other.GetPostDelay() != 0)
                            .Select(other => new BindingSlot(other.GetPreDelay(), other.GetPostDelay(), other.GetBlockingDelay()))
                            .ToList();
                        // Fixed presets: no delay, both delays 20, pre only 20, and post only 20,
                        // all blocking.
                        slots.Add(new BindingSlot(0, 0, true));
                        slots.Add(new BindingSlot(20, 20, true));
                        slots.Add(new BindingSlot(20, 0, true));
                        slots.Add(new BindingSlot(0, 20, true));
                        // The null entry stands for custom delays. Choosing it opens EditDelays
                        // instead of applying fixed values.
                        slots.Add(null);
                        // Duplicates merge first; for example, another binding using 20/20
                        // blocking folds into the preset. The query is lazy, so AddItems and
                        // FirstOrDefault below each run the sort again.
                        var orderedSlots = slots.Distinct().OrderBy(slot => slot != null ? slot.SortKey() : 1000000);
                        PopupListSelector<BindingSlot> slotSelector = new PopupListSelector<BindingSlot>();
                        // Only the null row uses the separate string entry. Real slots use
                        // BindingSlot.ToString.
                        slotSelector.SetItemText(slot => slot != null ? slot.ToString() : StringTable2.cca(-1952085167));
                        slotSelector.SetItemAction(slot =>
                        {
                            // A null slot means the custom-delay row, so the three setters are
                            // skipped and the dialog collects the values instead.
                            if (slot == null)
                            {
                                EditDelays();
                            }
                            else
                            {
                                binding.SetPreDelay(slot.first);
                                binding.SetPostDelay(slot.second);
                                binding.SetBlockingDelay(slot.enabled);
                            }
                        });
                        slotSelector.AddItems(orderedSlots);
                        // The preselection matches pre- and post-delay only, not the blocking
                        // flag. In sort order this picks the blocking variant when both exist for
                        // the same delays.
                        slotSelector.SelectItem(orderedSlots.FirstOrDefault(slot => slot.first == binding.GetPreDelay() && slot.second == binding.GetPostDelay()));
                        slotSelector.SetFilterText(Localizer.Localize(StringTable2.cca(-1952084684)));
                        slotSelector.ShowPopup(sourceValueButton, Gravity.Right);
                        return true;
                    }
                    // For a MIDI source, the popup lists the values allowed for the event kind. A
                    // null range means the kind has no fixed list, so no popup opens and false is
                    // returned.
                    if (binding.GetSourceBindingInfo().Kind == BindingPointKind.Midi)
                    {
                        IEnumerable<int> values = MidiControllerEventInfo.GetValueRange(binding.GetSourceMidiEventKind(), false);
                        if (values == null)
                        {
                            return false;
                        }
                        PopupListSelector<int> valueSelector = new PopupListSelector<int>();
                        // Rows are formatted with the source flag false, matching how Refresh
                        // formats the source value button.
                        valueSelector.SetItemText(value => MidiControllerEventInfo.FormatValue(binding.GetSourceMidiEventKind(), value, false));
                        valueSelector.SetItemAction(value => binding.SetSourceController(value));
                        valueSelector.AddItems(values);
                        // Preselects the current controller value if it is in the list.
                        valueSelector.SelectItem(binding.GetSourceController());
                        valueSelector.SetFilterText(Localizer.Localize(StringTable2.cca(-1952084697)));
                        valueSelector.ShowPopup(sourceValueButton, Gravity.Right);
                        return true;
                    }
                    // Sources that are neither commands nor MIDI get no value popup.
                    return false;
                },
                Click = EditSourceValue,
                FilterPredicate = ParseSourceValue,
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952085538)), Localizer.Localize(StringTable2.cca(-1952085562)))
            },
            targetObjectButton = new MenuButton(string.Empty)
            {
                ID = 9,
                TrackPopup = ShowTargetObjectPopup,
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952085578)), Localizer.Localize(StringTable2.cca(-1952084387)))
            },
            targetPointButton = new MenuButton(string.Empty)
            {
                ID = 10,
                TrackPopup = ShowTargetPointPopup,
                Click = CheckTargetObject,
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952085578)), Localizer.Localize(StringTable2.cca(-1952084387)))
            },
            targetKindButton = new MenuButton(string.Empty)
            {
                ID = 11,
                TrackPopup = ShowTargetKindPopup,
                Click = () =>
                {
                    // Clicking the target kind button opens a dialog only for TriggerNumber and
                    // Script targets. Any other parameter kind does nothing here, and a cancelled
                    // dialog leaves the binding unchanged.
                    if (binding.GetTargetBindingInfo().ParameterKind == BindingPointParameterKind.TriggerNumber)
                    {
                        IntegerInputDialog integerDialog = new IntegerInputDialog(binding.GetTargetParameter());
                        if (integerDialog.DoModal())
                        {
                            binding.SetTargetParameter(integerDialog.GetValue());
                        }
                    }
                    if (binding.GetTargetBindingInfo().ParameterKind == BindingPointParameterKind.Script)
                    {
                        // The dialog's name field edits the script's first line and its value
                        // field edits the second line.
                        RenameDialog scriptDialog = new RenameDialog(binding.GetScriptFirstLine(), binding.GetScriptSecondLine());
                        if (scriptDialog.DoModal())
                        {
                            binding.SetScriptFirstLine(scriptDialog.GetNameText());
                            binding.SetScriptSecondLine(scriptDialog.GetValueText());
                        }
                    }
                },
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952084460)), Localizer.Localize(StringTable2.cca(-1952084480)))
            },
            targetValueButton = new MenuButton(string.Empty)
            {
                ID = 12,
                TrackPopup = ShowTargetValuePopup,
                Click = EditTargetValue,
                FilterPredicate = ParseTargetValue,
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952084226)), Localizer.Localize(StringTable2.cca(-1952084250)))
            },
            modeButton = new MenuButton(string.Empty)
            {
                ID = 13,
                TrackPopup = ShowModePopup,
                Click = EditMode,
                FilterPredicate = (string text) => false,
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952084135)), Localizer.Localize(StringTable2.cca(-1952084155)))
            },
            notesButton = new MenuButton(string.Empty)
            {
                ID = 14,
                Click = () =>
                {
                    // The notes dialog starts from the current notes. Refresh shows them on the
                    // button, or the fallback entry when they are empty.
                    TextInputDialog notesDialog = new TextInputDialog(binding.GetUserNotes());
                    if (notesDialog.DoModal())
                    {
                        binding.SetUserNotes(notesDialog.GetText());
                    }
                },
                TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952088004)), Localizer.Localize(StringTable2.cca(-1952086736)))
            }
        };
        // The layout becomes the row's content and is also added as a subview.
        ContentView = layout;
        ((ICollection<View>)SubViews).Add(ContentView);
    }

    /// <summary>
    /// Removes exactly the two handlers that Bind added before clearing the field. This needs Bind
    /// to have run, since binding is dereferenced first.
    /// </summary>
    protected override void OnViewRetired()
    {
        binding.RemoveChanged(Refresh);
        binding.RemoveStateChangedListener(OnStateChanged);
        binding = null;
        base.OnViewRetired();
    }

    /// <summary>
    /// Stores the binding, subscribes Refresh to its changes and OnStateChanged to its activity
    /// state, then refreshes once so the buttons show the current values without waiting for a
    /// change.
    /// </summary>
    public void Bind(ParameterBinding parameterBinding)
    {
        binding = parameterBinding;
        binding.AddChanged(Refresh);
        binding.AddStateChangedListener(OnStateChanged);
        Refresh();
    }

    /// <summary>
    /// Maps null, empty or whitespace-only text to the fallback entry that Refresh also uses for
    /// fields it hides.
    /// </summary>
    private static string TextOrNone(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return StringTable2.cca(-1952062836);
        }
        return text;
    }

    /// <summary>
    /// Maps true to Active and false to Idle on the activity icon.
    /// </summary>
    private void OnStateChanged(bool active)
    {
        activityIcon.RecordStateChange(active ? ActivityState.Active : ActivityState.Idle);
    }

    /// <summary>
    /// Recomputes every button's text and visibility from the binding. It runs on Bind and on each
    /// change notification, so it must fully reset anything a previous call changed.
    /// </summary>
    public void Refresh()
    {
        // The row is tinted exactly when the binding cannot bind, the same condition that also
        // disables the send button.
        SetTinted(!binding.CanBind());
        SetAccentColor(binding.Color);
        sendButton.StateDisabled = !binding.HasCurrentValue() || !binding.CanBind();
        BindingSource source = binding.FindSourceTarget();
        BindingSource target = binding.FindTargetBindingPoint();
        enableButton.StateChecked = binding.IsEnabled();
        // Broken adds a second image to the enable button; Unbound and Bound show the base image
        // alone. Any other status leaves the image as it was.
        switch (binding.GetBindingStatus())
        {
            case BindingStatus.Unbound:
            case BindingStatus.Bound:
                enableButton.SetImage(StringTable2.cca(-1952086709));
                break;
            case BindingStatus.Broken:
                enableButton.SetImage(StringTable2.cca(-1952086709), StringTable2.cca(-1952084017));
                break;
        }
        // When the source does not resolve, the stored source name is shown as it is, so a missing
        // object still shows what the binding refers to.
        sourceObjectButton.Text = (source == null) ? binding.GetSourceObject() : source.GetBindingDisplayName();
        sourcePointButton.Text = TextOrNone(binding.GetSourceBindingName());
        BindingPoint sourcePoint = binding.GetSourceBindingInfo();
        // Exactly one of four branches fills the source kind and value buttons: MIDI, text-like
        // parameters, other parameter kinds, or no parameter.
        if (sourcePoint.Kind == BindingPointKind.Midi)
        {
            sourceKindButton.Text = MidiControllerEventInfo.GetKindName(binding.GetSourceMidiEventKind());
            sourceValueButton.Text = MidiControllerEventInfo.FormatValue(binding.GetSourceMidiEventKind(), binding.GetSourceController(), false);
            // When IsChannelMessage reports false for the event kind, the point text is
            // overwritten with the fallback entry after it was set above.
            if (!MidiControllerEventInfo.IsChannelMessage(binding.GetSourceMidiEventKind()))
            {
                sourcePointButton.Text = StringTable2.cca(-1952062836);
            }
            sourceKindButton.Visible = true;
            sourceValueButton.Visible = true;
        }
        else if (sourcePoint.ParameterKind == BindingPointParameterKind.Keystoke || sourcePoint.ParameterKind == BindingPointParameterKind.TransportPosition || sourcePoint.ParameterKind == BindingPointParameterKind.TransportRange || sourcePoint.ParameterKind == BindingPointParameterKind.StringExpression)
        {
            sourceKindButton.Text = binding.GetSourceParameter();
            sourceValueButton.Text = StringTable2.cca(-1952062836);
            sourceKindButton.Visible = true;
            sourceValueButton.Visible = false;
        }
        else if (sourcePoint.ParameterKind != BindingPointParameterKind.None)
        {
            IIndexProvider sourceOptions = binding.GetSourceEnumOptions();
            sourceKindButton.Text = sourceOptions.FormatIndexLabel(binding.GetSourceController());
            sourceValueButton.Text = StringTable2.cca(-1952062836);
            sourceKindButton.Visible = true;
            sourceValueButton.Visible = false;
        }
        else
        {
            // With no parameter kind, both kind and value buttons are hidden and hold the fallback
            // entry.
            sourceKindButton.Text = StringTable2.cca(-1952062836);
            sourceValueButton.Text = StringTable2.cca(-1952062836);
            sourceKindButton.Visible = false;
            sourceValueButton.Visible = false;
        }
        // A command source overrides the value button after the branches above: it always shows
        // delay text and is always visible.
        if (sourcePoint.IsCommand)
        {
            // Zero pre- and post-delay show a dedicated entry. Otherwise, for example with pre 20,
            // post 0 and blocking off, the BindingSlot format is filled with 20, 0 and the
            // non-blocking suffix.
            if (binding.GetPreDelay() == 0 && binding.GetPostDelay() == 0)
            {
                sourceValueButton.Text = StringTable2.cca(-1952084000);
            }
            else
            {
                sourceValueButton.Text = string.Format(StringTable2.cca(-1952085142), binding.GetPreDelay(), binding.GetPostDelay(), binding.GetBlockingDelay() ? string.Empty : StringTable2.cca(-1952085225));
            }
            sourceValueButton.Visible = true;
        }
        // An unresolved target shows a localized label instead of a stored name, unlike the source
        // side.
        targetObjectButton.Text = TextOrNone((target == null) ? Localizer.Localize(StringTable2.cca(-1952084070)) : target.GetBindingDisplayName());
        targetPointButton.Text = TextOrNone(binding.GetTargetBindingName());
        // The target point button is shown only when the target resolves, since
        // ShowTargetPointPopup needs a resolved target.
        targetPointButton.Visible = target != null;
        // The column span and Gone state are reset on every refresh because the Script branch
        // changes them. Without this, a later non-script target would keep the widened kind button
        // and the removed value button.
        targetKindButton.ColumnSpan = 1;
        (ContentView as RootLayout).SetColumnSpan(targetKindButton, 1);
        targetValueButton.Gone = false;
        BindingPoint targetPoint = binding.GetTargetBindingInfo();
        // The target side uses the same branching as the source, but with Script in place of the
        // text-like kinds, and with SysEx handled inside the MIDI branch.
        if (targetPoint.Kind == BindingPointKind.Midi)
        {
            targetKindButton.Text = MidiControllerEventInfo.GetKindName(binding.GetTargetMidiEventKind());
            if (binding.GetTargetMidiEventKind() == MidiControllerEventKind.SysEx)
            {
                // SysEx data is shown on one line. Null becomes empty, and text over 64 characters
                // is cut to 64 with a suffix added; a 100-character pattern shows its first 64
                // characters plus the suffix. Newlines become spaces after the cut, and empty data
                // shows a localized label.
                string text = binding.GetSysExData() ?? string.Empty;
                if (text.Length > 64)
                {
                    text = text.Substring(0, 64) + StringTable2.cca(-1952086929);
                }
                text = text.Replace('\n', ' ');
                targetValueButton.Text = string.IsNullOrEmpty(text) ? Localizer.Localize(StringTable2.cca(-1952084093)) : text;
            }
            else
            {
                // Target values are formatted with the flag true, unlike the source value, which
                // uses false.
                targetValueButton.Text = MidiControllerEventInfo.FormatValue(binding.GetTargetMidiEventKind(), binding.GetTargetParameter(), true);
            }
            // When IsChannelMessage reports false for the target kind, the target point text is
            // replaced, as on the source side.
            if (!MidiControllerEventInfo.IsChannelMessage(binding.GetTargetMidiEventKind()))
            {
                targetPointButton.Text = StringTable2.cca(-1952062836);
            }
            targetValueButton.Visible = true;
            targetKindButton.Visible = true;
        }
        else if (targetPoint.ParameterKind == BindingPointParameterKind.Script)
        {
            if (string.IsNullOrEmpty(binding.GetScriptFirstLine()))
            {
                targetKindButton.Text = Localizer.Localize(StringTable2.cca(-1952084045));
            }
            else
            {
                targetKindButton.Text = binding.GetScriptFirstLine();
            }
            (ContentView as RootLayout).SetColumnSpan(targetKindButton, 2);
            targetValueButton.Text = StringTable2.cca(-1952062836);
            targetKindButton.Visible = true;
            targetValueButton.Gone = true;
        }
        else if (targetPoint.ParameterKind != BindingPointParameterKind.None)
        {
            IIndexProvider targetOptions = binding.GetTargetEnumOptions();
            targetKindButton.Text = targetOptions.FormatIndexLabel(binding.GetTargetParameter());
            targetValueButton.Text = StringTable2.cca(-1952062836);
            targetKindButton.Visible = true;
            targetValueButton.Visible = false;
        }
        else
        {
            targetKindButton.Text = StringTable2.cca(-1952062836);
            targetValueButton.Text = StringTable2.cca(-1952062836);
            targetKindButton.Visible = false;
            targetValueButton.Visible = false;
        }
        // The mode button's text depends on the binding mode. None hides the button, and every
        // named case below makes it visible.
        switch (binding.GetMode())
        {
            case BindingMode.None:
                modeButton.Text = StringTable2.cca(-1952062836);
                modeButton.Visible = false;
                break;
            case BindingMode.Invalid:
                modeButton.Text = Localizer.Localize(StringTable2.cca(-1952084904));
                modeButton.Visible = true;
                break;
            case BindingMode.Invertable:
                // Invertable shows one of two labels, chosen by whether the switch mode is
                // Inverted.
                modeButton.Text = (binding.GetSwitchMode() == SwitchMode.Inverted) ? Localizer.Localize(StringTable2.cca(-1952085131)) : Localizer.Localize(StringTable2.cca(-1952085178));
                modeButton.Visible = true;
                break;
            case BindingMode.LatchMode:
                modeButton.Text = LatchModeText(binding.GetLatchMode());
                modeButton.Visible = true;
                break;
            // With no TargetSequence, only TargetRangeMax is shown. Otherwise each sequence value
            // is formatted for the target kind and joined with the list separator plus a further
            // string entry.
            case BindingMode.SingleValue:
                if (binding.TargetSequence == null)
                {
                    modeButton.Text = BindingPointTextField.FormatForKind(binding.GetTargetKind(), binding.TargetRangeMax);
                }
                else
                {
                    modeButton.Text = string.Join(BindingPointTextField.GetListSeparator() + StringTable2.cca(-1952087678), binding.TargetSequence.Select(value => BindingPointTextField.FormatForKind(binding.GetTargetKind(), value)));
                }
                modeButton.Visible = true;
                break;
            case BindingMode.OnOffValue:
                // OnOffValue shows the target's minimum and maximum, each formatted for the target
                // kind.
                modeButton.Text = string.Format(StringTable2.cca(-1952084928), BindingPointTextField.FormatForKind(binding.GetTargetKind(), binding.TargetRangeMin), BindingPointTextField.FormatForKind(binding.GetTargetKind(), binding.TargetRangeMax));
                modeButton.Visible = true;
                break;
            case BindingMode.Mapping:
                // Mapping shows the source range followed by the target range, each end formatted
                // for its own side's kind.
                modeButton.Text = string.Format(StringTable2.cca(-1952084880), BindingPointTextField.FormatForKind(binding.GetSourceKind(), binding.SourceRangeMin), BindingPointTextField.FormatForKind(binding.GetSourceKind(), binding.SourceRangeMax), BindingPointTextField.FormatForKind(binding.GetTargetKind(), binding.TargetRangeMin), BindingPointTextField.FormatForKind(binding.GetTargetKind(), binding.TargetRangeMax));
                modeButton.Visible = true;
                break;
            case BindingMode.EncodedMapping:
                // With a relative controller encoding, only the target range is shown. An absolute
                // encoding shows the same four values as Mapping.
                if (ParameterBinding.IsRelativeEncoding(binding.GetControllerEncoding()))
                {
                    modeButton.Text = string.Format(Localizer.Localize(StringTable2.cca(-1952084981)), BindingPointTextField.FormatForKind(binding.GetTargetKind(), binding.TargetRangeMin), BindingPointTextField.FormatForKind(binding.GetTargetKind(), binding.TargetRangeMax));
                }
                else
                {
                    modeButton.Text = string.Format(StringTable2.cca(-1952084880), BindingPointTextField.FormatForKind(binding.GetSourceKind(), binding.SourceRangeMin), BindingPointTextField.FormatForKind(binding.GetSourceKind(), binding.SourceRangeMax), BindingPointTextField.FormatForKind(binding.GetTargetKind(), binding.TargetRangeMin), BindingPointTextField.FormatForKind(binding.GetTargetKind(), binding.TargetRangeMax));
                }
                modeButton.Visible = true;
                break;
            case BindingMode.InvokeOnOff:
                modeButton.Text = SwitchModeText(binding.GetSwitchMode());
                modeButton.Visible = true;
                break;
            case BindingMode.EncodedIndex:
                // EncodedIndex shows one of two fixed labels, depending only on whether the
                // controller encoding is relative.
                if (ParameterBinding.IsRelativeEncoding(binding.GetControllerEncoding()))
                {
                    modeButton.Text = Localizer.Localize(StringTable2.cca(-1952084772));
                }
                else
                {
                    modeButton.Text = Localizer.Localize(StringTable2.cca(-1952086438));
                }
                modeButton.Visible = true;
                break;
            default:
                // An unlisted mode shows a prefix plus the enum name. Visible is not changed here,
                // so it keeps its previous state.
                modeButton.Text = StringTable2.cca(-1952084787) + binding.GetMode().ToString();
                break;
        }
        // Empty or null notes show the fallback entry.
        notesButton.Text = string.IsNullOrEmpty(binding.GetUserNotes()) ? StringTable2.cca(-1952062836) : binding.GetUserNotes();
    }

    /// <summary>
    /// Gives labels for the four switch modes that the InvokeOnOff popup offers. Any other value
    /// maps to the fallback entry.
    /// </summary>
    private static string SwitchModeText(SwitchMode mode)
    {
        switch (mode)
        {
            case SwitchMode.Normal:
                return Localizer.Localize(StringTable2.cca(-1952084740));
            case SwitchMode.Inverted:
                return Localizer.Localize(StringTable2.cca(-1952084745));
            case SwitchMode.AutoRepeatFast:
                return Localizer.Localize(StringTable2.cca(-1952084759));
            case SwitchMode.AutoRepeatSlow:
                return Localizer.Localize(StringTable2.cca(-1952084848));
            default:
                return StringTable2.cca(-1952062836);
        }
    }

    /// <summary>
    /// Gives labels for the three latch modes. Off and On reuse localized entries that
    /// SwitchModeText also uses.
    /// </summary>
    private static string LatchModeText(LatchMode mode)
    {
        switch (mode)
        {
            case LatchMode.Off:
                return Localizer.Localize(StringTable2.cca(-1952084745));
            case LatchMode.On:
                return Localizer.Localize(StringTable2.cca(-1952084740));
            case LatchMode.Toggle:
                return Localizer.Localize(StringTable2.cca(-1952084805));
            default:
                return StringTable2.cca(-1952062836);
        }
    }

    /// <summary>
    /// Opens the learn dialog on the binding's source container with this binding passed in. The
    /// other arguments are null.
    /// </summary>
    private void LearnSource()
    {
        LearnBindingDialog.Open(binding.GetSourceContainer(), null, binding, null);
    }

    /// <summary>
    /// Lists source objects: the first row, null, starts learning, and the rest are routes from the
    /// source container. Choosing an object with no index levels clears the indices and sets the
    /// name directly. An indexed object opens a selection dialog and changes nothing on cancel.
    /// </summary>
    private void ShowSourceObjectPopup()
    {
        PopupListSelector<IBindingSource> selector = new PopupListSelector<IBindingSource>();
        selector.SetItemText(item => (item == null) ? Localizer.Localize(StringTable2.cca(-1952068148)) : item.GetBindingDisplayName());
        selector.SetItemAction(item =>
        {
            if (item == null)
            {
                LearnSource();
            }
            else if (item.GetIndexLevelCount() == 0)
            {
                binding.SetSourceIndices(null);
                binding.SetSourceObject(item.GetStoredName());
            }
            else
            {
                // The dialog starts from the binding's current target indices when the target
                // object has the same stored name as this item. Otherwise it starts with none.
                ComboSelectDialog dialog = new ComboSelectDialog(item, (binding.GetTargetObject() == item.GetStoredName()) ? binding.GetTargetIndices() : null);
                if (dialog.DoModal())
                {
                    // Indices are set before the object name in both branches, so the name change
                    // sees the new indices already in place.
                    binding.SetSourceIndices(dialog.SelectedValues);
                    binding.SetSourceObject(item.GetStoredName());
                }
            }
        });
        // One null item is put ahead of the routes that pass __n7b1c92a38126d36a3ff79155. The
        // routes are sorted by display name.
        selector.AddItems(Enumerable.Repeat<IBindingSource>(null, 1)
            .Concat(binding.GetSourceContainer().EnumerateRoutes(true).Where(item => item.__n7b1c92a38126d36a3ff79155()).OrderBy(item => item.GetBindingDisplayName())));
        BindingSource source = binding.FindSourceTarget();
        // When no source resolves, the ?. operator passes null to SelectItem.
        selector.SelectItem(source?.GetResolvedFrom());
        selector.SetFilterText(Localizer.Localize(StringTable2.cca(-1952068183)));
        selector.ShowPopup(sourceObjectButton, Gravity.Right);
    }

    /// <summary>
    /// The point popup needs a resolved source. Otherwise it warns with the stored object name and
    /// returns false, so no popup opens.
    /// </summary>
    private bool ShowSourcePointPopup()
    {
        BindingSource source = binding.FindSourceTarget();
        if (source == null)
        {
            MessageBox.Warning(string.Format(StringTable2.cca(-1952084818), binding.GetSourceObject()));
            return false;
        }
        PopupListSelector<BindingPoint> selector = new PopupListSelector<BindingPoint>();
        selector.SetItemText(point => point.Label);
        selector.SetItemAction(point =>
        {
            binding.SetSourceBindingPointName(point.Name);
            // After a point is picked, EditSourceParameter is queued through PostedCallback
            // instead of being called inline, so a parameter dialog for the new point opens after
            // this action returns.
            GuiKit.PostedCallback.Invoke(new Action(EditSourceParameter));
        });
        selector.AddItems(source.ListBindingPoints(true, false));
        // Preselects the row whose Name matches the current point name. The point list is fetched
        // a second time for this search.
        selector.SetSelectedIndex(EnumerableExtensions.FindFirstIndex(source.ListBindingPoints(true, false), point => point.Name == binding.GetSourceBindingPointName()));
        selector.SetFilterText(Localizer.Localize(StringTable2.cca(-1952084652)) + source.GetPickerDescription(false));
        selector.ShowPopup(sourcePointButton, Gravity.Right);
        return true;
    }

    /// <summary>
    /// Accepts a typed number for the source point. IntRangeParser limits it to 0 through count-1.
    /// An index of 0 stores one fixed name entry, and any other index, such as 3, is put into a
    /// name format.
    /// </summary>
    private bool ParseSourcePoint(string text)
    {
        BindingSource source = binding.FindSourceTarget();
        if (source == null)
        {
            return false;
        }
        List<BindingPoint> points = source.ListBindingPoints(true, false).ToList();
        int index = IntRangeParser.ParseIntInRange(text, 0, points.Count - 1);
        binding.SetSourceBindingPointName((index == 0) ? StringTable2.cca(-1952061219) : string.Format(StringTable2.cca(-1952061237), index));
        return true;
    }

    /// <summary>
    /// Opens the delay dialog with the current pre-delay, post-delay and blocking flag. All three
    /// are written back only when the dialog is confirmed.
    /// </summary>
    private void EditDelays()
    {
        IntegerPairDialog dialog = new IntegerPairDialog(binding.GetPreDelay(), binding.GetPostDelay(), binding.GetBlockingDelay());
        if (dialog.DoModal())
        {
            binding.SetPreDelay(dialog.GetFirstValue());
            binding.SetPostDelay(dialog.GetSecondValue());
            binding.SetBlockingDelay(dialog.IsOptionChecked());
        }
    }

    /// <summary>
    /// A MIDI source lists sourceEventKinds. A Popup parameter lists the provider's indices, but
    /// only when the options object is an IndexProviderBase. Every other case returns false.
    /// </summary>
    private bool ShowSourceKindPopup()
    {
        BindingPoint sourcePoint = binding.GetSourceBindingInfo();
        if (sourcePoint.Kind == BindingPointKind.Midi)
        {
            PopupListSelector<MidiControllerEventKind> selector = new PopupListSelector<MidiControllerEventKind>();
            selector.SetItemText(kind => MidiControllerEventInfo.GetKindName(kind));
            selector.SetItemAction(kind => binding.SetSourceMidiEventKind(kind));
            selector.AddItems(sourceEventKinds);
            selector.SelectItem(binding.GetSourceMidiEventKind());
            selector.SetFilterText(Localizer.Localize(StringTable2.cca(-1952084662)));
            selector.ShowPopup(sourceKindButton, Gravity.Right);
            return true;
        }
        if (sourcePoint.ParameterKind == BindingPointParameterKind.Popup)
        {
            IndexProviderBase provider = binding.GetSourceEnumOptions() as IndexProviderBase;
            if (provider != null)
            {
                PopupListSelector<int> selector = new PopupListSelector<int>();
                selector.SetItemText(index => provider.GetItemLabel(index));
                selector.SetItemAction(index => binding.SetSourceController(index));
                selector.AddItems(provider.GetIndices());
                selector.SelectItem(binding.GetSourceController());
                selector.SetFilterText(provider.GroupTitle());
                selector.ShowPopup(sourceKindButton, Gravity.Right);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Opens the dialog that fits the source parameter kind. Each if checks a different kind, so at
    /// most one dialog opens, and cancelling leaves the parameter unchanged.
    /// </summary>
    private void EditSourceParameter()
    {
        if (binding.GetSourceBindingInfo().ParameterKind == BindingPointParameterKind.TriggerNumber)
        {
            IntegerInputDialog integerDialog = new IntegerInputDialog(binding.GetSourceController());
            if (integerDialog.DoModal())
            {
                binding.SetSourceController(integerDialog.GetValue());
            }
        }
        if (binding.GetSourceBindingInfo().ParameterKind == BindingPointParameterKind.Keystoke)
        {
            // The keystroke is stored as the string the dialog returns.
            HotKeyDialog hotKeyDialog = new HotKeyDialog(StringTable2.cca(-1952084631), binding.GetSourceParameter());
            if (hotKeyDialog.DoModal())
            {
                binding.SetSourceParameter(hotKeyDialog.GetHotKey());
            }
        }
        if (binding.GetSourceBindingInfo().ParameterKind == BindingPointParameterKind.TransportPosition)
        {
            // The transport position is parsed from the stored string with ParsedValue, and the
            // dialog's result is formatted back into a string.
            NameEntryDialog positionDialog = new NameEntryDialog(ParsedValue.Parse(binding.GetSourceParameter()));
            if (positionDialog.DoModal())
            {
                binding.SetSourceParameter(positionDialog.GetEnteredValue().FormatValue());
            }
        }
        if (binding.GetSourceBindingInfo().ParameterKind == BindingPointParameterKind.TransportRange)
        {
            // The transport range is stored as the text of a LoopRange: it is parsed on the way in
            // and formatted on the way out.
            SettingsDialog rangeDialog = new SettingsDialog(LoopRange.Parse(binding.GetSourceParameter()));
            if (rangeDialog.DoModal())
            {
                binding.SetSourceParameter(rangeDialog.GetSettings().Format());
            }
        }
        if (binding.GetSourceBindingInfo().ParameterKind == BindingPointParameterKind.StringExpression)
        {
            ExpressionDialog expressionDialog = new ExpressionDialog(binding.GetSourceParameter());
            if (expressionDialog.DoModal())
            {
                binding.SetSourceParameter(expressionDialog.GetInputText());
            }
        }
    }

    /// <summary>
    /// Typed-text handler for the source kind button. It accepts nothing, so the kind is chosen
    /// only from the popup or the click dialog.
    /// </summary>
    private bool RejectText(string text)
    {
        return false;
    }

    /// <summary>
    /// Accepts typed text for a MIDI source value and returns false for any other source. When the
    /// kind has a value list, the number is parsed without bounds; for ProgramChange,
    /// ProgramNumberOffset is subtracted first so the shown numbering can be typed. The result must
    /// be in the list, or a FormatException is thrown.
    /// </summary>
    private bool ParseSourceValue(string text)
    {
        if (binding.GetSourceBindingInfo().Kind == BindingPointKind.Midi)
        {
            IEnumerable<int> values = MidiControllerEventInfo.GetValueRange(binding.GetSourceMidiEventKind(), false);
            if (values != null)
            {
                int value = IntRangeParser.ParseIntInRange(text, null, null);
                if (binding.GetSourceMidiEventKind() == MidiControllerEventKind.ProgramChange)
                {
                    value -= ProgramNumberConverter.ProgramNumberOffset;
                }
                if (!values.Contains(value))
                {
                    throw new FormatException(Localizer.Localize(StringTable2.cca(-1952084713)));
                }
                binding.SetSourceController(value);
                return true;
            }
            // Kinds without a list: banked program changes are decoded by PositionCodec, and RPN
            // and NRPN numbers are limited to 0 through 16383, the 14-bit range. Any other kind
            // sets nothing but still returns true.
            switch (binding.GetSourceMidiEventKind())
            {
                case MidiControllerEventKind.BankedProgramChange:
                {
                    int position = PositionCodec.ParsePosition(text);
                    binding.SetSourceController(position);
                    break;
                }
                case MidiControllerEventKind.RpnCoarse:
                case MidiControllerEventKind.RpnFine:
                case MidiControllerEventKind.NRpnCoarse:
                case MidiControllerEventKind.NRpnFine:
                    binding.SetSourceController(IntRangeParser.ParseIntInRange(text, 0, 16383));
                    break;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Click handler for the source value. Only banked program change and RPN or NRPN sources open
    /// a dialog; every other kind does nothing.
    /// </summary>
    private void EditSourceValue()
    {
        if (binding.GetSourceBindingInfo().Kind == BindingPointKind.Midi)
        {
            switch (binding.GetSourceMidiEventKind())
            {
                case MidiControllerEventKind.BankedProgramChange:
                    EditSourceBankedProgram();
                    break;
                case MidiControllerEventKind.RpnCoarse:
                case MidiControllerEventKind.RpnFine:
                case MidiControllerEventKind.NRpnCoarse:
                case MidiControllerEventKind.NRpnFine:
                    EditSourceParameterNumber();
                    break;
            }
        }
    }

    private void EditSourceBankedProgram()
    {
        // Edits the source controller as a banked program value. The result is stored only on
        // confirmation.
        ValueDialog dialog = new ValueDialog(binding.GetSourceController(), false);
        if (dialog.DoModal())
        {
            binding.SetSourceController(dialog.GetValue());
        }
    }

    private void EditSourceParameterNumber()
    {
        // Edits the RPN or NRPN parameter number with a localized prompt. The result is stored
        // only on confirmation.
        InputDialog dialog = new InputDialog(binding.GetSourceController(), Localizer.Localize(StringTable2.cca(-1952084529)));
        if (dialog.DoModal())
        {
            binding.SetSourceController(dialog.GetValue());
        }
    }

    /// <summary>
    /// The target object popup opens only when the source resolves, and returns false otherwise.
    /// Targets come from the same source container as the source routes, filtered by
    /// CanBindAsTarget.
    /// </summary>
    private bool ShowTargetObjectPopup()
    {
        BindingSource source = binding.FindSourceTarget();
        if (source == null)
        {
            return false;
        }
        PopupListSelector<IBindingSource> selector = new PopupListSelector<IBindingSource>();
        // Objects that have index levels get a suffix on their row, the same string entry that
        // Refresh appends to cut SysEx text.
        selector.SetItemText(item => item.GetBindingDisplayName() + ((item.GetIndexLevelCount() > 0) ? StringTable2.cca(-1952086929) : string.Empty));
        selector.SetItemAction(item =>
        {
            if (item.GetIndexLevelCount() == 0)
            {
                binding.SetTargetIndices(null);
                binding.SetTargetObject(item.GetStoredName());
            }
            else
            {
                // As on the source side, current target indices are reused only when the stored
                // target name matches this item. Indices are set before the name, and only on
                // confirmation.
                ComboSelectDialog dialog = new ComboSelectDialog(item, (binding.GetTargetObject() == item.GetStoredName()) ? binding.GetTargetIndices() : null);
                if (dialog.DoModal())
                {
                    binding.SetTargetIndices(dialog.SelectedValues);
                    binding.SetTargetObject(item.GetStoredName());
                }
            }
        });
        selector.AddItems(binding.GetSourceContainer().EnumerateRoutes(true).Where(item => item.CanBindAsTarget()).OrderBy(item => item.GetBindingDisplayName()));
        BindingSource target = binding.FindTargetBindingPoint();
        // Preselects what the current target resolved from, or null when it does not resolve.
        selector.SelectItem(target?.GetResolvedFrom());
        selector.SetFilterText(Localizer.Localize(StringTable2.cca(-1952084492)));
        selector.ShowPopup(targetObjectButton, Gravity.Right);
        return true;
    }

    /// <summary>
    /// Click handler for the target point. It warns only when a target name is stored but does not
    /// resolve. An empty name produces no warning.
    /// </summary>
    private void CheckTargetObject()
    {
        BindingSource target = binding.FindTargetBindingPoint();
        if (target == null && !string.IsNullOrEmpty(binding.GetTargetObject()))
        {
            MessageBox.Warning(string.Format(StringTable2.cca(-1952084818), binding.GetTargetObject()));
        }
    }

    /// <summary>
    /// Lists the resolved target's points, using the flags false and true where the source popup
    /// uses true and false. It returns false without a warning when the target does not resolve.
    /// </summary>
    private bool ShowTargetPointPopup()
    {
        BindingSource target = binding.FindTargetBindingPoint();
        if (target == null)
        {
            return false;
        }
        PopupListSelector<BindingPoint> selector = new PopupListSelector<BindingPoint>();
        selector.SetItemText(point => point.Label);
        selector.SetItemAction(point => binding.SetTargetBindingPointName(point.Name));
        selector.AddItems(target.ListBindingPoints(false, true));
        // Preselects the point whose Name matches the stored target point name.
        selector.SetSelectedIndex(EnumerableExtensions.FindFirstIndex(target.ListBindingPoints(false, true), point => point.Name == binding.GetTargetBindingPointName()));
        selector.SetFilterText(Localizer.Localize(StringTable2.cca(-1952084652)) + target.GetPickerDescription(true));
        selector.ShowPopup(targetPointButton, Gravity.Right);
        return true;
    }

    /// <summary>
    /// The target kind popup mirrors ShowSourceKindPopup, but lists targetEventKinds and writes to
    /// the target parameter.
    /// </summary>
    private bool ShowTargetKindPopup()
    {
        if (binding.GetTargetBindingInfo().Kind == BindingPointKind.Midi)
        {
            PopupListSelector<MidiControllerEventKind> selector = new PopupListSelector<MidiControllerEventKind>();
            selector.SetItemText(kind => MidiControllerEventInfo.GetKindName(kind));
            selector.SetItemAction(kind => binding.SetTargetMidiEventKind(kind));
            selector.AddItems(targetEventKinds);
            selector.SelectItem(binding.GetTargetMidiEventKind());
            selector.SetFilterText(Localizer.Localize(StringTable2.cca(-1952084662)));
            selector.ShowPopup(targetKindButton, Gravity.Right);
            return true;
        }
        if (binding.GetTargetBindingInfo().ParameterKind == BindingPointParameterKind.Popup)
        {
            IndexProviderBase provider = binding.GetTargetEnumOptions() as IndexProviderBase;
            if (provider != null)
            {
                PopupListSelector<int> selector = new PopupListSelector<int>();
                selector.SetItemText(index => provider.GetItemLabel(index));
                selector.SetItemAction(index => binding.SetTargetParameter(index));
                selector.AddItems(provider.GetIndices());
                selector.SelectItem(binding.GetTargetParameter());
                selector.SetFilterText(provider.GroupTitle());
                selector.ShowPopup(targetKindButton, Gravity.Right);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Mirrors ParseSourceValue for the target side: it uses the target value range and applies the
    /// same ProgramChange offset and membership check. RPN and NRPN text is parsed by MidiPosition
    /// without the fixed 0 to 16383 limit used for sources.
    /// </summary>
    private bool ParseTargetValue(string text)
    {
        if (binding.GetTargetBindingInfo().Kind == BindingPointKind.Midi)
        {
            IEnumerable<int> values = MidiControllerEventInfo.GetValueRange(binding.GetTargetMidiEventKind(), true);
            if (values != null)
            {
                int value = IntRangeParser.ParseIntInRange(text, null, null);
                if (binding.GetTargetMidiEventKind() == MidiControllerEventKind.ProgramChange)
                {
                    value -= ProgramNumberConverter.ProgramNumberOffset;
                }
                if (!values.Contains(value))
                {
                    throw new FormatException(Localizer.Localize(StringTable2.cca(-1952084713)));
                }
                binding.SetTargetParameter(value);
                return true;
            }
            switch (binding.GetTargetMidiEventKind())
            {
                case MidiControllerEventKind.BankedProgramChange:
                {
                    int position = PositionCodec.ParsePosition(text);
                    binding.SetTargetParameter(position);
                    break;
                }
                case MidiControllerEventKind.RpnCoarse:
                case MidiControllerEventKind.RpnFine:
                case MidiControllerEventKind.NRpnCoarse:
                case MidiControllerEventKind.NRpnFine:
                    binding.SetTargetParameter(MidiPosition.Parse(text));
                    break;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Lists the allowed values for the target MIDI kind, formatted with the target flag. It
    /// returns false when the kind has no list or the target is not MIDI.
    /// </summary>
    private bool ShowTargetValuePopup()
    {
        if (binding.GetTargetBindingInfo().Kind == BindingPointKind.Midi)
        {
            IEnumerable<int> values = MidiControllerEventInfo.GetValueRange(binding.GetTargetMidiEventKind(), true);
            if (values == null)
            {
                return false;
            }
            PopupListSelector<int> selector = new PopupListSelector<int>();
            selector.SetItemText(value => MidiControllerEventInfo.FormatValue(binding.GetTargetMidiEventKind(), value, true));
            selector.SetItemAction(value => binding.SetTargetParameter(value));
            selector.AddItems(values);
            selector.SelectItem(binding.GetTargetParameter());
            selector.SetFilterText(Localizer.Localize(StringTable2.cca(-1952084697)));
            selector.ShowPopup(targetValueButton, Gravity.Right);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Click handler for the target value. Banked program change and RPN or NRPN kinds open the
    /// matching dialog, and SysEx opens a pattern editor.
    /// </summary>
    private void EditTargetValue()
    {
        if (binding.GetTargetBindingInfo().Kind == BindingPointKind.Midi)
        {
            switch (binding.GetTargetMidiEventKind())
            {
                case MidiControllerEventKind.BankedProgramChange:
                    EditTargetBankedProgram();
                    break;
                case MidiControllerEventKind.RpnCoarse:
                case MidiControllerEventKind.RpnFine:
                case MidiControllerEventKind.NRpnCoarse:
                case MidiControllerEventKind.NRpnFine:
                    EditTargetParameterNumber();
                    break;
                case MidiControllerEventKind.SysEx:
                {
                    // The pattern editor gets the binding's current value and stored SysEx data.
                    // Its pattern is stored back only on confirmation.
                    bvl sysExDialog = new bvl(binding.GetCurrentValue(), binding.GetSysExData());
                    if (sysExDialog.DoModal())
                    {
                        binding.SetSysExData(sysExDialog.GetPattern());
                    }
                    break;
                }
            }
        }
    }

    private void EditTargetBankedProgram()
    {
        // Edits the target parameter as a banked program value. The result is stored only on
        // confirmation.
        ValueDialog dialog = new ValueDialog(binding.GetTargetParameter(), false);
        if (dialog.DoModal())
        {
            binding.SetTargetParameter(dialog.GetValue());
        }
    }

    private void EditTargetParameterNumber()
    {
        // Edits the target RPN or NRPN number with the same prompt as the source. The result is
        // stored only on confirmation.
        InputDialog dialog = new InputDialog(binding.GetTargetParameter(), Localizer.Localize(StringTable2.cca(-1952084529)));
        if (dialog.DoModal())
        {
            binding.SetTargetParameter(dialog.GetValue());
        }
    }

    /// <summary>
    /// Click handler for the mode button. Invalid shows a message, and the range, sequence, curve
    /// and encoding modes each open a dialog that is given the binding itself; no result is read
    /// back here. LatchMode, Invertable and InvokeOnOff are handled by ShowModePopup instead.
    /// </summary>
    private void EditMode()
    {
        switch (binding.GetMode())
        {
            case BindingMode.Invalid:
                MessageBox.Information(Localizer.Localize(StringTable2.cca(-1952084512)));
                break;
            case BindingMode.SingleValue:
            {
                TargetSequenceDialog dialog = new TargetSequenceDialog(binding);
                dialog.DoModal();
                break;
            }
            case BindingMode.OnOffValue:
            {
                TargetRangeDialog dialog = new TargetRangeDialog(binding);
                dialog.DoModal();
                break;
            }
            case BindingMode.Mapping:
            {
                CurveEditorDialog2 dialog = new CurveEditorDialog2(binding);
                dialog.DoModal();
                break;
            }
            case BindingMode.EncodedMapping:
            {
                CurveEditorDialog dialog = new CurveEditorDialog(binding);
                dialog.DoModal();
                break;
            }
            case BindingMode.EncodedIndex:
            {
                ControllerEncodingDialog dialog = new ControllerEncodingDialog(binding);
                dialog.DoModal();
                break;
            }
        }
    }

    /// <summary>
    /// Modes chosen from a short list open a popup here; every other mode returns false and falls
    /// back to the click dialog.
    /// </summary>
    private bool ShowModePopup()
    {
        switch (binding.GetMode())
        {
            case BindingMode.LatchMode:
            {
                PopupListSelector<LatchMode> selector = new PopupListSelector<LatchMode>();
                selector.SetItemText(mode => LatchModeText(mode));
                selector.SetItemAction(mode => binding.SetLatchMode(mode));
                // Latch options are listed in the order Toggle, On, Off.
                selector.AddItems(new LatchMode[] { LatchMode.Toggle, LatchMode.On, LatchMode.Off });
                selector.SelectItem(binding.GetLatchMode());
                selector.SetFilterText(Localizer.Localize(StringTable2.cca(-1952083212)));
                selector.ShowPopup(modeButton, Gravity.Right);
                return true;
            }
            case BindingMode.Invertable:
            {
                PopupListSelector<SwitchMode> selector = new PopupListSelector<SwitchMode>();
                // Invertable offers only Normal and Inverted, labelled with the same two entries
                // that Refresh uses.
                selector.SetItemText(mode => (mode != SwitchMode.Inverted) ? Localizer.Localize(StringTable2.cca(-1952085178)) : Localizer.Localize(StringTable2.cca(-1952085131)));
                selector.SetItemAction(mode => binding.SetSwitchMode(mode));
                selector.AddItems(new SwitchMode[] { SwitchMode.Normal, SwitchMode.Inverted });
                selector.SelectItem(binding.GetSwitchMode());
                selector.SetFilterText(Localizer.Localize(StringTable2.cca(-1952083212)));
                selector.ShowPopup(modeButton, Gravity.Right);
                return true;
            }
            case BindingMode.InvokeOnOff:
            {
                PopupListSelector<SwitchMode> selector = new PopupListSelector<SwitchMode>();
                selector.SetItemText(mode => SwitchModeText(mode));
                selector.SetItemAction(mode => binding.SetSwitchMode(mode));
                // InvokeOnOff also offers the two auto-repeat speeds, with labels from
                // SwitchModeText.
                selector.AddItems(new SwitchMode[] { SwitchMode.Normal, SwitchMode.Inverted, SwitchMode.AutoRepeatFast, SwitchMode.AutoRepeatSlow });
                selector.SelectItem(binding.GetSwitchMode());
                selector.SetFilterText(Localizer.Localize(StringTable2.cca(-1952083222)));
                selector.ShowPopup(modeButton, Gravity.Right);
                return true;
            }
            default:
                return false;
        }
    }

    private Menu CreateSourceMenu()
    {
        // The routing submenu's title includes the current routing text. It starts from a default
        // entry and is replaced only for a MIDI source whose mode is Suppress or Blocking.
        string routingText = Localizer.Localize(StringTable2.cca(-1952083314));
        if (binding.IsMidiSource())
        {
            switch (binding.GetRoutingMode())
            {
                case MidiHookRoutingMode.Suppress:
                    routingText = Localizer.Localize(StringTable2.cca(-1952083265));
                    break;
                case MidiHookRoutingMode.Blocking:
                    routingText = Localizer.Localize(StringTable2.cca(-1952083284));
                    break;
            }
        }
        return new Menu((string)null)
        {
            InitItems = new MenuBase[]
            {
                new Menu(string.Format(Localizer.Localize(StringTable2.cca(-1952083107)), routingText))
                {
                    InitItems = new MenuBase[]
                    {
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952083132)), (string)null)
                        {
                            // For a non-MIDI source, Continue is shown checked and the two other
                            // items unchecked. All three items are disabled, so a non-MIDI
                            // binding's routing mode cannot be changed here.
                            Checked = binding.GetRoutingMode() == MidiHookRoutingMode.Continue || !binding.IsMidiSource(),
                            Clicked = item => binding.SetRoutingMode(MidiHookRoutingMode.Continue),
                            Enabled = binding.IsMidiSource()
                        },
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952083084)), (string)null)
                        {
                            Checked = binding.GetRoutingMode() == MidiHookRoutingMode.Suppress && binding.IsMidiSource(),
                            Clicked = item => binding.SetRoutingMode(MidiHookRoutingMode.Suppress),
                            Enabled = binding.IsMidiSource()
                        },
                        new MenuItem(Localizer.Localize(StringTable2.cca(-1952083100)), (string)null)
                        {
                            Checked = binding.GetRoutingMode() == MidiHookRoutingMode.Blocking && binding.IsMidiSource(),
                            Clicked = item => binding.SetRoutingMode(MidiHookRoutingMode.Blocking),
                            Enabled = binding.IsMidiSource()
                        }
                    }
                },
                new MenuSeparator(),
                new CommandMenuItem(binding, null, false, null),
                new MenuSeparator(),
                new MenuItem(Localizer.Localize(StringTable2.cca(-1952083148)), StringTable2.cca(-1952086637)),
                new MenuItem(Localizer.Localize(StringTable2.cca(-1952086656)), StringTable2.cca(-1952086604)),
                new MenuItem(Localizer.Localize(StringTable2.cca(-1952066987)), StringTable2.cca(-1952067000)),
                new MenuItem(Localizer.Localize(StringTable2.cca(-1952086620)), StringTable2.cca(-1952085414)),
                new MenuSeparator(),
                new MenuItem(Localizer.Localize(StringTable2.cca(-1952085436)), StringTable2.cca(-1952085387)),
                new MenuItem(Localizer.Localize(StringTable2.cca(-1952085401)), StringTable2.cca(-1952085482)),
                new SourceSelectionMenu(binding.GetRackNode(), Enumerable.Repeat(binding, 1))
            }
        };
    }

    /// <summary>
    /// Reports that the host does not keep the binding object.
    /// </summary>
    bool IBindingHost.KeepsBindingObject()
    {
        return false;
    }

    /// <summary>
    /// Returns the current binding, which is null before Bind and after retirement.
    /// </summary>
    object IBindingHost.GetBindingObject()
    {
        return binding;
    }

    /// <summary>
    /// Registered under a command name and does the same thing as clicking the send button.
    /// </summary>
    [Command("tools.invokeBinding")]
    private void InvokeBinding()
    {
        binding.SendCurrentValue();
    }

    /// <summary>
    /// Ignores the name and always returns the one dispatcher built with this view.
    /// </summary>
    ICommandTarget IProvideCommandTarget.GetCommandTarget(string name)
    {
        return commandDispatcher;
    }
}
