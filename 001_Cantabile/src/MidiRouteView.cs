/*
 * Shows one route of a rack as a row in a list: its source and target names, enabled state and
 * status, and, by route kind, either a gain slider with level meter or MIDI filter, key-range and
 * transpose controls. SetRoute binds the row to a route, shows or hides controls by route kind and
 * edition, and subscribes to change events. Those events call RefreshLabels and RefreshKeyRange,
 * which redraw everything from the route. OnViewRetired removes those subscriptions and clears the
 * route, so every member that reads _binding works only between SetRoute and retirement. Menu and
 * command handlers edit the route directly or open dialogs and popups.
 */
using Cantabile.Racks;
using GuiKit;
using GuiKit.Composited;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public sealed class MidiRouteView : NavigableListRow, IBindingHost, IProvideCommandTarget, ITitled, IRetirableView
{
    /// <summary>
    /// The route this row shows and edits; null until SetRoute and again after OnViewRetired, and
    /// most members dereference it without a check.
    /// </summary>
    Connection _binding;
    MenuButton btnSource;
    MenuButton rbxDeviceNameFlyout;
    ImageToggleButton btnEnabled;
    View ivKind;
    ImageToggleButton btnMidiFilter;
    ValueSlider sliderGain;
    MenuButton btnRouteSettings;
    LevelMeter levelMeter;
    TransposeBox rbxAdvancedFilteringFlyout;
    AnimatedIconView ivRouteActive;
    AnimatedIconView ivFilterActive;
    MenuButton notesLabel;
    CommandDispatcher _commandDispatcher;

    /// <summary>
    /// Context menus are static, so every row shares them; each is built on first use and then
    /// reused.
    /// </summary>
    static Menu _regularMenu;
    static Menu _midiMenu;

    /// <summary>
    /// Indexed by the route's ConditionOperator cast to int in FormatFilterSummary, so that value
    /// must lie in 0..5 to match these six entries.
    /// </summary>
    static string[] _conditionOperators = new string[]
    {
        StringTable2.Get(-1952184792),
        StringTable2.Get(-1952184797),
        StringTable2.Get(-1952072408),
        StringTable2.Get(-1952184613),
        StringTable2.Get(-1952072416),
        StringTable2.Get(-1952184622),
    };

    /// <summary>
    /// Builds the whole view tree once; which controls show depends on the route kind, so SetRoute
    /// adjusts visibility later.
    /// </summary>
    public MidiRouteView()
        : base(ViewKind.Route)
    {
        btnSource = new MenuButton(Localizer.Localize(StringTable2.Get(-1952083830)))
        {
            ID = 6,
            Draggable = true,
            OnClick = OnSourceButtonChoiceClick,
        };
        btnSource.ShowArrow(true);
        btnSource.MenuProvider = OnTogglePopup;
        btnSource.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952163122)), Localizer.Localize(StringTable2.Get(-1952186363)));

        // The gain slider starts hidden (Gone) and only SetRoute reveals it, for audio routes.
        sliderGain = new ValueSlider();
        sliderGain.SetLabel(Localizer.Localize(StringTable2.Get(-1952185988)));
        sliderGain.ID = 9;
        // Forwards slider moves only when the bound route is an audio route; for any other route,
        // or none, the move is ignored.
        sliderGain.ValueChanged = value =>
        {
            AudioRouteObject audioRoute = _binding as AudioRouteObject;
            if (audioRoute != null)
            {
                audioRoute.SetGainLevel((float)value);
            }
        };
        sliderGain.Gone = true;
        sliderGain.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952132733)), Localizer.Localize(StringTable2.Get(-1952186001)));
        sliderGain.Tag = new IndexSelection(new int[] { 100 });

        ContentView = new RootLayout()
        {
            InitSubViews = new View[]
            {
                new LinearLayout(Orientation.Horizontal)
                {
                    Gravity = Gravity.Left | Gravity.CenterVertical,
                    MarginLeft = 27,
                    Spacing = 2,
                    InitSubViews = new View[]
                    {
                        new IconSpacerView(false),
                        ivKind = new View()
                        {
                            MarginLeft = 1,
                            Width = 18,
                            Height = 18,
                            Visible = false,
                        },
                        btnEnabled = new ImageToggleButton(Localizer.Localize(StringTable2.Get(-1952086700)), StringTable2.Get(-1952086709), StringTable2.Get(-1952084017))
                        {
                            ID = 3,
                            Click = TogglePowerClick,
                            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952088050)), Localizer.Localize(StringTable2.Get(-1952186257))),
                            Tag = new IndexSelection(new int[1]),
                            MarginLeft = 44,
                        },
                    },
                },
                btnSource,
                rbxDeviceNameFlyout = new MenuButton(Localizer.Localize(StringTable2.Get(-1952186149)))
                {
                    ID = 7,
                    TrackPopup = OnDeviceNameButtonChoiceClick,
                    TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952186171)), Localizer.Localize(StringTable2.Get(-1952186132))),
                },
                new LinearLayout(Orientation.Horizontal)
                {
                    Gravity = Gravity.Left | Gravity.CenterVertical,
                    Spacing = 5,
                    InitSubViews = new View[]
                    {
                        btnMidiFilter = new ImageToggleButton(Localizer.Localize(StringTable2.Get(-1952088861)), StringTable2.Get(-1952139442), StringTable2.Get(-1952139423))
                        {
                            // Runs a command through the shell's dispatcher rather than this row's
                            // own dispatcher.
                            ID = 8,
                            Click = () => AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.Get(-1952079907), null),
                            TakesFocus = true,
                            TakesFocusOnClick = true,
                            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952088861)), Localizer.Localize(StringTable2.Get(-1952186187))),
                            Visible = AppInfo.HasEdition(FeatureFlag.Bindings_ListTargetCommands),
                        },
                        sliderGain,
                        btnRouteSettings = new MenuButton(Localizer.Localize(StringTable2.Get(-1952098179)))
                        {
                            ID = 9,
                            Width = -1,
                            Click = EditRouteSettings,
                            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952088909)), Localizer.Localize(StringTable2.Get(-1952186109))),
                        },
                    },
                },
                new LinearLayout(Orientation.Horizontal)
                {
                    Gravity = Gravity.Left | Gravity.CenterVertical,
                    InitSubViews = new View[]
                    {
                        levelMeter = new LevelMeter()
                        {
                            MarginRight = 2,
                            MarginLeft = 2,
                            Width = 100,
                            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952115346)), Localizer.Localize(StringTable2.Get(-1952185902))),
                        },
                        rbxAdvancedFilteringFlyout = new TransposeBox()
                        {
                            MarginRight = 2,
                            MarginLeft = 2,
                            Width = 100,
                            Visible = false,
                            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952114045)), Localizer.Localize(StringTable2.Get(-1952185969))),
                        },
                        ivRouteActive = new AnimatedIconView()
                        {
                            Width = -2,
                            Height = -2,
                            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952115416)), Localizer.Localize(StringTable2.Get(-1952184752))),
                        },
                        ivFilterActive = new AnimatedIconView()
                        {
                            Width = -2,
                            Height = -2,
                            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952131319)), Localizer.Localize(StringTable2.Get(-1952184802))),
                        },
                    },
                },
                notesLabel = new MenuButton(string.Empty)
                {
                    ID = 13,
                    Click = NotesClick,
                    TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952088004)), Localizer.Localize(StringTable2.Get(-1952086736))),
                },
            },
        };

        // The content tree must be attached to SubViews to be shown; the object initializer only
        // assigns ContentView.
        sliderGain.SetKind(SliderMode.Gain);
        ((ICollection<View>)SubViews).Add(ContentView);
    }

    /// <summary>
    /// Undoes the subscriptions made in SetRoute, using the same handler delegates, before _binding
    /// is cleared; clearing first would leave the route holding handlers on a retired view.
    /// </summary>
    protected override void OnViewRetired()
    {
        if (_binding != null)
        {
            _binding.OffDeviceNameChanged(RefreshLabels);
            _binding.OffStatusChanged(RefreshLabels);
        }

        // Only MIDI routes got the key-range listener and filter subscription, so only they are
        // detached here.
        var midiBinding = _binding as MidiRoute;
        if (midiBinding != null)
        {
            midiBinding.RemoveChangeListener(RefreshKeyRange);
            midiBinding.GetMidiFilter().Changed -= RefreshLabels;
        }

        // Passing null releases the activity indicators and the meter's level source so they stop
        // reading the old route.
        ivRouteActive.SetIsActive(null);
        ivFilterActive.SetIsActive(null);
        levelMeter.SetLevelProvider(null);

        _binding = null;
        base.OnViewRetired();
    }

    /// <summary>
    /// Binds the row to b, which must not be null because it is dereferenced at once. Subscriptions
    /// made here are removed in OnViewRetired.
    /// </summary>
    public void SetRoute(Connection b)
    {
        _binding = b;
        _binding.OnDeviceNameChanged(RefreshLabels);
        _binding.OnStatusChanged(RefreshLabels);

        AudioRouteObject audioRoute = _binding as AudioRouteObject;
        // Gain slider and level meter exist only for audio routes.
        sliderGain.Gone = audioRoute == null;
        levelMeter.Gone = audioRoute == null;

        var midiBinding = _binding as MidiRoute;
        ivRouteActive.Visible = midiBinding != null;
        ivFilterActive.Visible = midiBinding != null;
        btnRouteSettings.Gone = midiBinding == null;

        // Without the advanced-MIDI edition the key-range flyout is hidden whatever the route
        // kind; with it, it is omitted for non-MIDI routes.
        if (!AppInfo.HasEdition(FeatureFlag.Bindings_AdvancedMidi))
        {
            rbxAdvancedFilteringFlyout.Visible = false;
        }
        else
        {
            rbxAdvancedFilteringFlyout.Gone = midiBinding == null;
        }

        btnMidiFilter.Visible = midiBinding != null && AppInfo.HasEdition(FeatureFlag.Bindings_ListTargetCommands);

        if (midiBinding != null)
        {
            // The activity indicators are given values from the MIDI route here and handed null
            // again on retirement.
            ivRouteActive.SetIsActive(midiBinding.HasCurrentRoute);
            ivFilterActive.SetIsActive(midiBinding.IsMidiFilterActive);
            midiBinding.AddChangeListener(RefreshKeyRange);
            midiBinding.GetMidiFilter().Changed += RefreshLabels;

            // RefreshLabels below calls RefreshKeyRange as well, so for MIDI routes the key range
            // is refreshed twice while binding.
            RefreshKeyRange();
        }

        RefreshLabels();
    }

    /// <summary>
    /// Redraws every label and state from the bound route. It is the handler for name, status and
    /// MIDI-filter changes, and it also ends with RefreshKeyRange.
    /// </summary>
    public void RefreshLabels()
    {
        if (_binding is MidiRoute)
        {
            ivKind.Background = new ImageDrawable(StringTable2.Get(-1952184635), Gravity.CenterHorizontal | Gravity.CenterVertical);
            ivKind.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952161773)), Localizer.Localize(StringTable2.Get(-1952184603)));
        }
        else
        {
            ivKind.Background = new ImageDrawable(StringTable2.Get(-1952184646), Gravity.CenterHorizontal | Gravity.CenterVertical);
            ivKind.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952163318)), Localizer.Localize(StringTable2.Get(-1952184491)));
        }

        string text = _binding.GetSourceName();
        // The missing-source suffix is added only when the flag is set and there is a source name
        // to attach it to.
        if ((_binding.GetFlags() & NodeFlags.SourceMissing) != 0 && !string.IsNullOrEmpty(_binding.GetSourceName()))
        {
            text += StringTable2.Get(-1952100430);
        }
        btnSource.Text = string.Format(StringTable2.Get(-1952079893), text);

        text = _binding.GetTargetName();
        // For the target, the missing suffix needs the flag plus both a target object name and a
        // port name.
        if ((_binding.GetFlags() & (NodeFlags.TargetMissing | NodeFlags.TargetPortMissing)) != 0 && !string.IsNullOrEmpty(_binding.GetTargetObjectName()) && !string.IsNullOrEmpty(_binding.GetTargetPortName()))
        {
            text += StringTable2.Get(-1952100430);
        }
        if ((_binding.GetFlags() & NodeFlags.Disabled) != 0)
        {
            text += StringTable2.Get(-1952184476);
        }
        rbxDeviceNameFlyout.Text = text;

        btnEnabled.StateChecked = _binding.Enabled;

        // Error and Warning always tint the row and swap the power button image. Idle and Active
        // tint only when the route is disabled. Any other status leaves the image and tint as they
        // were.
        switch (_binding.GetStatus())
        {
            case RouteStatus.Error:
                btnEnabled.SetImage(StringTable2.Get(-1952086709), StringTable2.Get(-1952184554));
                SetTinted(true);
                break;

            case RouteStatus.Warning:
                btnEnabled.SetImage(StringTable2.Get(-1952086709), StringTable2.Get(-1952084017));
                SetTinted(true);
                break;

            case RouteStatus.Idle:
            case RouteStatus.Active:
                btnEnabled.SetImage(StringTable2.Get(-1952086709));
                SetTinted(!_binding.Enabled);
                break;
        }

        // For non-audio routes the meter's provider is cleared, so a meter left from an earlier
        // audio binding does not keep reading.
        AudioRouteObject audioRoute = _binding as AudioRouteObject;
        if (audioRoute != null)
        {
            sliderGain.TrySetValue(audioRoute.GetGainLevel());
            levelMeter.SetLevelProvider(audioRoute.CurrentProcessor());
        }
        else
        {
            levelMeter.SetLevelProvider(null);
        }

        MidiRoute midiBinding = _binding as MidiRoute;
        if (midiBinding != null)
        {
            btnMidiFilter.StateChecked = midiBinding.GetMidiFilter().IsAnyEnabled();
        }

        // The literal "notes" is shown as placeholder when the route has no user notes.
        notesLabel.Text = string.IsNullOrEmpty(_binding.UserNotes) ? "notes" : _binding.UserNotes;

        RefreshKeyRange();
    }

    /// <summary>
    /// Does nothing for non-MIDI routes. Otherwise it rewrites the settings button summary and,
    /// with the advanced-MIDI edition, loads key range and transpose into the flyout, showing it
    /// only while the route is enabled.
    /// </summary>
    public void RefreshKeyRange()
    {
        MidiRoute m = _binding as MidiRoute;
        if (m == null)
            return;

        btnRouteSettings.Text = FormatFilterSummary(m);

        if (!AppInfo.HasEdition(FeatureFlag.Bindings_AdvancedMidi))
        {
            rbxAdvancedFilteringFlyout.Visible = false;
            return;
        }

        rbxAdvancedFilteringFlyout.SetLowNote(m.KeyRangeMin);
        rbxAdvancedFilteringFlyout.SetHighNote(m.KeyRangeMax);
        rbxAdvancedFilteringFlyout.SetTranspose(m.Transpose);
        rbxAdvancedFilteringFlyout.Visible = m.Enabled;
    }

    /// <summary>
    /// Opens a popup listing candidate sources: MIDI routes list the owner's primary ports, audio
    /// routes its backup ports, and a route of neither kind gets an empty list. Picking one goes to
    /// OnSourceSelected.
    /// </summary>
    void OnSourceButtonChoiceClick()
    {
        TextListView<string> list = new TextListView<string>();
        list.TextSelector = x => x;
        list.ItemClickHandler = OnSourceSelected;

        if (_binding is MidiRoute)
        {
            list.Items.AddRange(_binding.GetOwner().GetPrimaryPorts(true));
        }
        if (_binding is AudioRouteObject)
        {
            list.Items.AddRange(_binding.GetOwner().GetBackupPorts(true));
        }

        ListPopup popup = new ListPopup(Localizer.Localize(StringTable2.Get(-1952184540)), list);
        // An index of -1 means no entry is preselected.
        popup.SetSelectedIndex(-1);
        popup.Anchor((View)btnSource, Gravity.Right);
        ((PopupWindow)popup).Track();
    }

    /// <summary>
    /// Opens a popup of possible targets. The first entry is null, shown as a "none" separator, and
    /// it clears the action. The rest come from every object in the host.
    /// </summary>
    bool OnDeviceNameButtonChoiceClick()
    {
        TextListView<RouteOption> menu = new TextListView<RouteOption>();
        menu.TextSelector = e => e == null ? Localizer.Localize("menuID_NoneSeparator") : e.displayText;
        // Picking an entry sets the route's action from the option's object kind, name and port,
        // or to None with nulls for the null entry, then redraws labels at once.
        menu.ItemClickHandler = a =>
        {
            if (a == null)
            {
                _binding.SetAction(RoutableObjectKind.None, null, null);
            }
            else
            {
                _binding.SetAction(a.source.GetKind(), a.source.ReadName(), a.port);
            }

            RefreshLabels();
        };

        // Added before the sorted range, so the null entry always stays first.
        menu.Items.Add((RouteOption)null);

        // Objects for which IsReachableFrom(owner, route) is true are left out. Each remaining
        // object can give several options, one per port, and all options are sorted together by
        // display text.
        menu.Items.AddRange(
            ((IEnumerable<RoutableObject>)_binding.GetOwner().GetHost().GetObjects())
            .Where(x => !x.IsReachableFrom(_binding.GetOwner(), _binding))
            .SelectMany(GetRouteOptions)
            .OrderBy(x => x.displayText)
        );

        ListPopup popup = new ListPopup(Localizer.Localize(StringTable2.Get(-1952184370)), menu);
        popup.SetSelectedIndex(-1);
        popup.Anchor((View)rbxDeviceNameFlyout, Gravity.Right);
        ((PopupWindow)popup).Track();

        return true;
    }

    /// <summary>
    /// Opens the route settings dialog; it does nothing for non-MIDI routes.
    /// </summary>
    [Command("edit.midiRouteSettings")]
    void EditRouteSettings()
    {
        MidiRoute m = _binding as MidiRoute;
        if (m != null)
        {
            MidiRouteDialog.ShowForRoute(m);
        }
    }

    [CommandState("edit.midiRouteSettings")]
    CommandState EditRouteSettings_State()
    {
        return _binding is MidiRoute ? CommandState.Enabled : CommandState.Enabled | CommandState.Hidden;
    }

    /// <summary>
    /// Builds the one-line summary on the settings button. The source channel mask always appears;
    /// target channel, program, key range, transpose and condition are appended only when set and,
    /// except for the target channel, only with the advanced-MIDI edition.
    /// </summary>
    static string FormatFilterSummary(MidiRoute m)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendFormat(StringTable2.Get(-1952079893), BitmaskLabeler.Format(m.SourceChannelMask));

        // -1 means no target channel. Any other value is shown plus one, so a stored 0 shows as 1.
        if (m.TargetChannel != -1)
        {
            sb.AppendFormat(StringTable2.Get(-1952184336), m.TargetChannel + 1);
        }

        if (AppInfo.HasEdition(FeatureFlag.Bindings_AdvancedMidi))
        {
            if (m.GetSourceProgramEnabled())
            {
                sb.AppendFormat(Localizer.Localize(StringTable2.Get(-1952184351)), PositionCodec.FormatPosition(m.GetSourceProgramNumber(), false));
            }

            // A negative maximum counts as the top note, 127, for choosing the key-range wording.
            int keyRangeMax = m.KeyRangeMax;
            if (keyRangeMax < 0)
                keyRangeMax = 127;

            // A key range is printed only if it is narrower than the full 0..127. Min 0 with Max
            // -1 or 127 prints nothing. Min 0 with Max 60 uses the "up to" form. Min 36 with Max
            // -1 becomes 36..127 and uses the "from" form. Min 36 with Max 84 uses the two-note
            // form.
            if (m.KeyRangeMin > 0 || m.KeyRangeMax >= 0 && m.KeyRangeMax < 127)
            {
                sb.AppendFormat(StringTable2.Get(-1952068761));
                if (m.KeyRangeMin == 0)
                {
                    sb.AppendFormat(Localizer.Localize(StringTable2.Get(-1952184431)), NoteNameFormatter.Format(m.KeyRangeMax));
                }
                else if (keyRangeMax == 127)
                {
                    sb.AppendFormat(Localizer.Localize(StringTable2.Get(-1952184447)), NoteNameFormatter.Format(m.KeyRangeMin));
                }
                else
                {
                    sb.AppendFormat(Localizer.Localize(StringTable2.Get(-1952184403)), NoteNameFormatter.Format(m.KeyRangeMin), NoteNameFormatter.Format(m.KeyRangeMax));
                }
            }

            // A zero transpose is left out of the summary.
            if (m.Transpose != 0)
            {
                sb.AppendFormat(Localizer.Localize(StringTable2.Get(-1952185252)), IntervalFormatter.FormatOffset(m.Transpose, StringTable2.Get(-1952115277)));
            }

            if (m.GetConditionEnabled())
            {
                sb.AppendFormat(Localizer.Localize(StringTable2.Get(-1952185268)), m.GetConditionCC(), _conditionOperators[(int)m.ConditionOperator], m.ConditionValue);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Supplies the source button's context menu. MIDI routes get the longer menu with rename,
    /// target and key-range entries. The MIDI menu is passed through CommandAuth.FilterMenu on
    /// every request, while the other menu is returned as built.
    /// </summary>
    Menu OnTogglePopup()
    {
        Menu menu = null;

        if (_binding is MidiRoute)
        {
            if (_midiMenu == null)
            {
                menu = new Menu((string)null);
                menu.InitItems = new MenuBase[]
                {
                    new MenuItem(Localizer.Localize("menuID_Rename"), "Rename") { Hidden = !AppInfo.HasEdition(FeatureFlag.Bindings_ListTargetCommands) },
                    new MenuItem(Localizer.Localize("menuID_ChooseTarget"), ("DeviceNameButton")),
                    new MenuSeparator(),

                    new MenuItem(Localizer.Localize("menuID_SetKeyRange"), "SetKeyRange"){ Hidden =  !AppInfo.HasEdition(FeatureFlag.Bindings_AdvancedMidi)},
                    new MenuItem(Localizer.Localize("menuID_ClearKeyRange"), "ClearKeyRange"){ Hidden =  !AppInfo.HasEdition(FeatureFlag.Bindings_AdvancedMidi)},
                    new MenuSeparator(){ Hidden =  !AppInfo.HasEdition(FeatureFlag.Bindings_AdvancedMidi) },

                    new MenuItem(Localizer.Localize("menuID_Cut"), "edit.cut"),
                    new MenuItem(Localizer.Localize("menuID_CopyToClipboard"), "edit.copy"),
                    new MenuItem(Localizer.Localize("menuID_Paste"), "edit.paste"),
                    new MenuItem(Localizer.Localize("menuUserNotes_Title"), "UserNotes"),
                    new MenuSeparator(),
                    new MenuItem(Localizer.Localize("menuID_Delete"), "edit.delete"),
                    new MenuItem(Localizer.Localize("menuID_CreateParametricBinding"), "insert.createBinding"),
                };
                _midiMenu = menu;
            }
            CommandAuth.FilterMenu(_midiMenu);
            return _midiMenu;
        }
        else
        {
            if (_regularMenu == null)
            {
                menu = new Menu((string)null);
                menu.InitItems = new MenuBase[]
                {
                    new MenuItem(Localizer.Localize("menuID_Cut"), "edit.cut"),
                    new MenuItem(Localizer.Localize("menuID_CopyToClipboard"), "edit.copy"),
                    new MenuItem(Localizer.Localize("menuID_Paste"), "edit.paste"),
                    new MenuItem(Localizer.Localize("menuUserNotes_Title"), "UserNotes"),
                    new MenuSeparator(),
                    new MenuItem(Localizer.Localize("menuID_Delete"), "edit.delete"),
                    new MenuItem(Localizer.Localize("menuID_CreateParametricBinding"), "insert.createBinding"),
                };
                _regularMenu = menu;
            }
            return _regularMenu;
        }
    }

    /// <summary>
    /// Tells the binding host this row does not keep the binding object.
    /// </summary>
    bool IBindingHost.KeepsBindingObject()
    {
        return false;
    }

    object IBindingHost.GetBindingObject()
    {
        return _binding;
    }

    /// <summary>
    /// One dispatcher per view, created lazily on first request and returned for every id. It
    /// dispatches to the [Command] and [CommandState] methods of this class.
    /// </summary>
    ICommandTarget IProvideCommandTarget.GetCommandTarget(string id)
    {
        if (_commandDispatcher == null)
        {
            _commandDispatcher = new CommandDispatcher(this);
        }
        return _commandDispatcher;
    }

    /// <summary>
    /// Prompts for a new label, allowing empty, with ValidateRename checking uniqueness. Cancelling
    /// leaves the label unchanged; otherwise the label is set through the owning rack document.
    /// </summary>
    [Command("edit.rename")]
    void EditRename()
    {
        TextPromptDialog prompt = new TextPromptDialog(
            "menuID_CommandsAndFolders_Rename",
            _binding.GetName(),
            ValidateRename);
        prompt.SetAllowEmpty(true);
        if (!prompt.DoModal())
            return;

        ((RackDocument)_binding.GetOwner().GetHost()).SetRouteLabel(_binding, prompt.GetEnteredText());
    }

    /// <summary>
    /// Marks the MIDI route to show its key range and opens the filter panel on it; non-MIDI routes
    /// are ignored.
    /// </summary>
    [Command("edit.SetKeyRange")]
    void EditKeyRange()
    {
        MidiRoute m = _binding as MidiRoute;
        if (m != null)
        {
            m.SetShowKeyRange(true);
            AppHost.Shell.GetFilterPanel().ShowKeyRange(m);
        }
    }

    /// <summary>
    /// The key-range command is offered only for enabled MIDI routes.
    /// </summary>
    [CommandState("edit.SetKeyRange")]
    CommandState EditKeyRange_State()
    {
        MidiRoute m = _binding as MidiRoute;
        if (m == null)
            return CommandState.Hidden;
        if (!m.Enabled)
            return CommandState.Hidden;
        return CommandState.Enabled;
    }

    [Command("edit.ClearKeyRange")]
    void ClearKeyRange()
    {
        MidiRoute m = _binding as MidiRoute;
        if (m == null)
            return;

        // Clear to "all"
        m.KeyRangeMin = 0;
        m.KeyRangeMax = 127;
    }


    /// <summary>
    /// Hidden for non-MIDI routes and when the range is already exactly 0..127, the state
    /// ClearKeyRange sets.
    /// </summary>
    [CommandState("edit.ClearKeyRange")]
    CommandState ClearKeyRange_State()
    {
        MidiRoute m = _binding as MidiRoute;
        if (m == null)
            return CommandState.Hidden;
        if (m.KeyRangeMin == 0 && m.KeyRangeMax == 127)
            return CommandState.Hidden;
        return CommandState.Enabled;
    }


    /// <summary>
    /// All four transpose steps share one state: available for MIDI routes only.
    /// </summary>
    [CommandState("edit.decrementFine")]
    [CommandState("edit.decrementCoarse")]
    [CommandState("edit.incrementCoarse")]
    [CommandState("edit.incrementFine")]
    CommandState TransposeButton_State()
    {
        MidiRoute br = _binding as MidiRoute;
        if (br == null)
            return CommandState.Hidden;

        return CommandState.Enabled;
    }

    [CommandText("edit.incrementFine")]
    string TransposeUpMenuText()
    {
        return Localizer.Localize("menuID_TransposeUpByOne");
    }

    [CommandText("edit.decrementFine")]
    string TransposeDownMenuText()
    {
        return Localizer.Localize("menuID_TransposeDownByOne");
    }

    /// <summary>
    /// One handler for all four ids. The fine ids move by 1 and the coarse ids by 12. An id outside
    /// these four gives 0 and leaves Transpose unchanged.
    /// </summary>
    [Command("edit.decrementFine")]
    [Command("edit.incrementCoarse")]
    [Command("edit.decrementCoarse")]
    [Command("edit.incrementFine")]
    void TransposeButton(string id)
    {
        MidiRoute br = _binding as MidiRoute;
        if (br == null)
            return;

        int adjustment = 0;
        switch (id)
        {
            case "edit.incrementFine":
                adjustment = 1;
                break;
            case "edit.decrementFine":
                adjustment = -1;
                break;
            case "edit.incrementCoarse":
                adjustment = 12;
                break;
            case "edit.decrementCoarse":
                adjustment = -12;
                break;
        }

        // Adds the step as it is; this method does not clamp the result.
        br.Transpose += adjustment;
    }

    public string GetTitle()
    {
        return ((IBindingSource)_binding).GetBindingDisplayName();
    }

    /// <summary>
    /// A binding needs a named route. With no name, the user is asked first; the name is checked
    /// again after EditRename because the prompt can be cancelled or accept an empty name.
    /// </summary>
    [Command("insert.createBinding")]
    public void CreateBinding()
    {
        if (string.IsNullOrEmpty(_binding.GetName()))
        {
            if (!MessageBox.PromptYesNo("menuID_Bindings_Rename"))
                return;
            EditRename();
            if (string.IsNullOrEmpty(_binding.GetName()))
                return;
        }

        this.SuperviewOfType<WorkspaceLayout>().CreateBinding();
    }

    /// <summary>
    /// Flips the route's enabled state; the row's display is not redrawn here.
    /// </summary>
    void TogglePowerClick()
    {
        _binding.Enabled = !_binding.Enabled;
    }

    /// <summary>
    /// Edits the free-text notes; cancelling the dialog keeps the old notes.
    /// </summary>
    void NotesClick()
    {
        TextInputDialog dlg = new TextInputDialog(_binding.UserNotes);
        if (!dlg.DoModal())
            return;

        _binding.UserNotes = dlg.GetText();
    }

    /// <summary>
    /// Callback of the source popup; does nothing if the row was retired while the popup was open.
    /// </summary>
    void OnSourceSelected(string source)
    {
        if (_binding != null)
        {
            _binding.SetSource(source);
        }
    }

    /// <summary>
    /// Builds one option per port of source. Audio routes use the object's auxiliary ports and
    /// link-title text, all other routes its secondary ports and output-title text.
    /// </summary>
    IEnumerable<RouteOption> GetRouteOptions(RoutableObject source)
    {
        if (_binding is AudioRouteObject)
        {
            return source.GetAuxiliaryPorts(true).Select(x => new RouteOption()
            {
                source = source,
                port = x,
                displayText = source.FormatLinkTitle(x),
            });
        }

        return source.GetSecondaryPorts(true).Select(x => new RouteOption()
        {
            source = source,
            port = x,
            displayText = source.FormatOutputTitle(x),
        });
    }

    /// <summary>
    /// Empty names always pass. Otherwise the name must differ, by case-sensitive string equality,
    /// from the name of every other route on every object in the host, or a ValidationError is
    /// thrown.
    /// </summary>
    void ValidateRename(string newName)
    {
        if (string.IsNullOrEmpty(newName))
            return;
        if (((IEnumerable<RoutableObject>)_binding.GetOwner().GetHost().GetObjects()).SelectMany(x => x.GetRoutes()).Any(x => x != _binding && x.GetName() == newName))
            throw new ValidationError(string.Format("errmsgID_CommandRenameNotUnique", newName), (GuiKit.Forms.View)null);
    }

    /// <summary>
    /// One entry of the target popup: the object, the chosen port and the text shown and sorted on.
    /// </summary>
    sealed class RouteOption
    {
        public string displayText;
        public RoutableObject source;
        public string port;
    }
}
