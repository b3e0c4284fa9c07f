/*
 * Shows one rack as a list row: expand toggle, file icon, run-mode and state buttons, rack-name
 * and song menu buttons, gain slider, level meter with two indicators, and a notes button.
 * AttachRack binds a RackHost2 once, subscribes UpdateFromRack to its content changes and repaints
 * every control. OnViewRetired unsubscribes and drops the host. Click handlers and the attributed
 * command methods act on that host and assume it is attached. The static SaveSong and ConfirmSave
 * decide whether a modified rack file is written before an action proceeds.
 */
using Cantabile;
using GuiKit;
using GuiKit.Composited;
using System;
using System.IO;
using System.Linq;

public sealed class RackView : NavigableListRow, IProvideCommandTarget, IBindingHost, ITitled, IRetirableView
{
	/// <summary>
	/// Windows virtual-key codes for Ctrl and Alt, polled with Keyboard.IsKeyPressed in the click
	/// handlers.
	/// </summary>
	private const int VK_CONTROL = 17;

	private const int VK_MENU = 18;

	private CommandDispatcher commands;

	private ImageToggleButton expandButton;

	private RunModeButton runModeButton;

	private StateButton stateButton;

	private View fileIcon;

	private MenuButton rackNameButton;

	private MenuButton songButton;

	private ValueSlider gainSlider;

	/// <summary>
	/// Assigned once by AttachRack and set back to null on retirement; the handlers below assume it
	/// is set.
	/// </summary>
	private RackHost2 rackHost;

	private LevelMeter levelMeter;

	private AnimatedIconView inputIndicator;

	private AnimatedIconView activityIndicator;

	private MenuButton notesButton;

	/// <summary>
	/// The two port commands are routed here, not through the dispatcher, by
	/// IProvideCommandTarget.GetCommandTarget.
	/// </summary>
	private PortsCommandHandler portsHandler = new PortsCommandHandler();

	public RackView() : base(default(ViewKind))
	{
		// The dispatcher is created over this view and serves every command name except the two
		// port commands.
		commands = new CommandDispatcher(this);
		RootLayout rootLayout = new RootLayout
		{
			InitSubViews = new View[6]
			{
				new LinearLayout(Orientation.Horizontal)
				{
					Gravity = Gravity.Left | Gravity.CenterVertical,
					InitSubViews = new View[5]
					{
						(expandButton = new ImageToggleButton(Localizer.Localize("Jallaren_Power_On.png"), "Jallaren_Power_Off.png")
						{
							MarginLeft = 5.0,
							TakesFocus = false,
							Click = OnExpandClick,
							TooltipInfo = new TooltipInfo(Localizer.Localize("Suspend/Activate"), Localizer.Localize("Show Midi/Audio Settings"))
						}),
						new IconSpacerView(false),
						(fileIcon = new View
						{
							MarginLeft = 2.0,
							Width = 18.0,
							Height = 18.0,
							MarginRight = 2.0
						}),
						(runModeButton = new RunModeButton
						{
							Click = ToggleRunMode,
							ID = 3,
							TooltipInfo = new TooltipInfo(Localizer.Localize("Switch Between Live and Disabled Mode"), Localizer.Localize("Right-Click for Options")),
							Tag = new IndexSelection(0)
						}),
						(stateButton = new StateButton
						{
							Click = OnStateButtonClick,
							ID = 5,
							TooltipInfo = new TooltipInfo(Localizer.Localize("Show/Hide rack panel"), Localizer.Localize("Control+Click to edit rack file directly")),
							Tag = new IndexSelection(1, 2),
							MarginLeft = 22.0
						})
					}
				},
				(rackNameButton = new MenuButton(Localizer.Localize("Jallaren_Setlist.png"))
				{
					ID = 6,
					MenuProvider = BuildRackMenu,
					Draggable = true,
					KeyClick = OnRackNameKeyClick,
					OnPointerPressed = delegate
					{
						// A pointer press runs the same action as a key click, so the focus change
						// and the Alt check in OnRackNameKeyClick apply to mouse presses too.
						rackNameButton.KeyClick();
					},
					TooltipInfo = new TooltipInfo(Localizer.Localize("Jallaren_Setlist.png"), Localizer.Localize("Right-Click for options"))
				}),
				(songButton = new MenuButton(Localizer.Localize("Jallaren_Rack.png"))
				{
					ID = 7,
					TrackPopup = ShowSongPopup,
					FilterPredicate = SelectSongByNumber,
					TooltipInfo = new TooltipInfo(Localizer.Localize("Current Rack"), Localizer.Localize("Right-Click for menu")),
					Tag = new IndexSelection(6, 5, 4, 7, 8)
				}),
				new LinearLayout(Orientation.Horizontal)
				{
					Gravity = Gravity.Left | Gravity.CenterVertical,
					Spacing = 6.0,
					MarginLeft = 27.0,
					InitSubViews = new View[1]
					{
						(gainSlider = new ValueSlider
						{
							ID = 9,
							ValueChanged = OnGainChanged,
							TooltipInfo = new TooltipInfo(Localizer.Localize("Gain"), Localizer.Localize("Ctrl+Click to reset")),
							Tag = new IndexSelection(9)
						})
					}
				},
				new LinearLayout(Orientation.Horizontal)
				{
					Gravity = Gravity.Left | Gravity.CenterVertical,
					InitSubViews = new View[3]
					{
						(levelMeter = new LevelMeter
						{
							MarginRight = 2.0,
							MarginLeft = 2.0,
							Width = 100.0,
							TooltipInfo = new TooltipInfo(Localizer.Localize("Input Level Meter"), Localizer.Localize("Shows transient level (instant)"))
						}),
						(inputIndicator = new AnimatedIconView
						{
							Width = -2.0,
							Height = -2.0,
							TooltipInfo = new TooltipInfo(Localizer.Localize("Input Level Meter"), Localizer.Localize("Median peak level over last 1.5 seconds"))
						}),
						(activityIndicator = new AnimatedIconView
						{
							Width = -2.0,
							Height = -2.0,
							TooltipInfo = new TooltipInfo(Localizer.Localize("Input Level Meter Clip Indicator"), Localizer.Localize("Lights up when audio is clipping"))
						})
					}
				},
				(notesButton = new MenuButton("")
				{
					ID = 13,
					Click = delegate
					{
						// Notes are edited in a modal dialog and written back only when the dialog
						// is confirmed; cancelling leaves the host unchanged.
						TextInputDialog dialog = new TextInputDialog(rackHost.GetUserNotes());
						if (dialog.DoModal())
						{
							rackHost.SetUserNotes(dialog.GetText());
						}
					},
					TooltipInfo = new TooltipInfo(Localizer.Localize("Song Name"), Localizer.Localize("Click to show Song Properties"))
				})
			}
		};
		ContentView = rootLayout;
		gainSlider.SetLabel(Localizer.Localize("Gain"));
		gainSlider.SetKind(SliderMode.Gain);
		SubViews.Add(ContentView);
	}

	ICommandTarget IProvideCommandTarget.GetCommandTarget(string name)
	{
		if (name == "edit.audioPorts" || name == "edit.midiPorts")
		{
			return portsHandler.GetCommandTarget();
		}
		return commands;
	}

	private Menu BuildRackMenu()
	{
		// Built on each call, so whether the primary-view item is hidden and whether the song-only
		// items appear follow the current edition and host.
		Menu menu = new Menu(null)
		{
			InitItems = new MenuBase[24]
			{
				new MenuItem(Localizer.Localize("Set Rack..."), "edit.setRack"),
				new MenuSeparator(),
				new MenuItem(Localizer.Localize("Activate"), "edit.runModeRunning"),
				new MenuItem(Localizer.Localize("Suspend"), "edit.runModeSuspended"),
				new MenuSeparator(),
				new MenuItem(Localizer.Localize("Save Snapshot..."), "edit.saveSnapshot"),
				new MenuItem(Localizer.Localize("Load Snapshot..."), "edit.loadSnapshot"),
				new MenuSeparator(),
				new MenuItem(Localizer.Localize("Audio Engine Status..."), "edit.rackStatus"),
				new MenuSeparator(),
				new MenuItem(Localizer.Localize("Edit Rack..."), "edit.showEditor"),
				new MenuItem(Localizer.Localize("Show Primary View"), "edit.rackPrimaryView")
				{
					Hidden = !AppInfo.HasEdition(FeatureFlag.RackPrimaryView)
				},
				new MenuSeparator(),
				new CommandMenuItem(rackHost, null, false, null),
				new MenuSeparator(),
				new MenuItem(Localizer.Localize("Insert Plugin..."), "edit.insertPlugin"),
				new MenuItem(Localizer.Localize("Insert Standard Processing..."), "edit.insertStandard"),
				new MenuItem(Localizer.Localize("All Input Channels..."), "edit.allInputChannels"),
				new MenuItem(Localizer.Localize("Parallel Plugin..."), "edit.insertParallel"),
				new MenuSeparator(),
				new MenuItem(Localizer.Localize("Cut"), "edit.cut"),
				new MenuItem(Localizer.Localize("Copy"), "edit.copy"),
				new MenuSeparator(),
				new MenuItem(Localizer.Localize("Save As..."), "edit.saveRack")
			}
		};
		// For a song host, two items go in at positions 4 and 5: directly after Suspend and before
		// the separator that precedes the snapshot items.
		if (rackHost.GetHost() is SongProject)
		{
			menu.Items.Insert(4, new MenuSeparator());
			menu.Items.Insert(5, new MenuItem(Localizer.Localize("Reset Current Song with Active Rack"), "edit.resetCurrentSongWithActiveRack"));
		}
		return menu;
	}

	/// <summary>
	/// Repaints the controls from the host. AttachRack calls it once, and it then runs on each
	/// content-changed notification until OnViewRetired unsubscribes it.
	/// </summary>
	private void UpdateFromRack()
	{
		string text = rackHost.ReadName();
		if (rackHost.HasEditableRack())
		{
			// A trailing asterisk marks a rack for which HasEditableRack is true, so "Piano" shows
			// as "Piano *".
			text += " *";
		}
		if (rackHost.IsEmbedded())
		{
			fileIcon.Background = new ImageDrawable("Jallaren_FilePlus.png", Gravity.CenterHorizontal | Gravity.CenterVertical);
			fileIcon.TooltipInfo = new TooltipInfo(Localizer.Localize("Embedded in Songs File"), Localizer.Localize("Right-Click for more options"));
		}
		else
		{
			fileIcon.Background = new ImageDrawable("Jallaren_File.png", Gravity.CenterHorizontal | Gravity.CenterVertical);
			fileIcon.TooltipInfo = new TooltipInfo(Localizer.Localize("Saved file"), Localizer.Localize("Right-Click for more options"));
		}
		stateButton.SetState(rackHost.GetGroup());
		// The row is tinted whenever the run mode is anything other than Running.
		SetTinted(!(rackHost.GetRunMode() == RunMode.Running));
		SetAccentColor(rackHost.Color);
		expandButton.StateChecked = rackHost.IsExpanded();
		rackNameButton.Text = text;
		// With a loaded rack that has a current state, the button shows program number and name;
		// otherwise it falls back to the host's RackState text.
		if (rackHost.GetLoadedRack() != null && rackHost.GetLoadedRack().GetCurrentState() != null)
		{
			songButton.Text = string.Format("{0} - {1}", ProgramNumberConverter.FormatProgramNumber(rackHost.GetLoadedRack().GetCurrentState().GetBankedProgramNumber()), rackHost.GetLoadedRack().GetCurrentState().GetName());
		}
		else
		{
			songButton.Text = rackHost.RackState;
		}
		// The image appears only when reset-state is on and a loaded rack is song controlled. The
		// right padding is recomputed from the default each time, so repeated updates never
		// accumulate the extra 20.
		if (rackHost.GetResetRackState() && rackHost.GetLoadedRack() != null && rackHost.GetLoadedRack().SongControlled)
		{
			songButton.Image = new SelectDrawable(new ImageDrawable("Jallaren_RackImport.png", Gravity.Right | Gravity.CenterVertical), null, new ImageDrawable("Jallaren_Lightning.png", Gravity.Right | Gravity.CenterVertical), null, null, new ImageDrawable("Jallaren_Lightning.png", Gravity.Right | Gravity.CenterVertical), null, null, null);
			EdgeInsets padding = MenuButton.DefaultPadding;
			padding.Right += 20.0;
			songButton.DrawPadding = padding;
		}
		else
		{
			songButton.Image = null;
			songButton.DrawPadding = MenuButton.DefaultPadding;
		}
		// Only two modes are displayed: any mode other than Running shows as Suspended.
		runModeButton.SetRunMode((rackHost.GetRunMode() == RunMode.Running) ? RunMode.Running : RunMode.Suspended);
		runModeButton.StateDisabled = !rackHost.CanHostRack();
		// The button's active state flags a load error, not the running state.
		runModeButton.SetActive(rackHost.HasLoadError());
		levelMeter.SetLevelProvider(rackHost.GetSongSource());
		gainSlider.TrySetValue(rackHost.Gain);
		notesButton.Text = rackHost.GetUserNotes();
	}

	protected override void OnViewRetired()
	{
		// Undoes AttachRack: the handler is removed before the host is dropped, and the meter,
		// indicators and ports handler lose their references. A second retirement does nothing.
		if (rackHost != null)
		{
			rackHost.RemoveContentChanged(UpdateFromRack);
			rackHost = null;
			levelMeter.SetLevelProvider(null);
			inputIndicator.SetIsActive(null);
			activityIndicator.SetIsActive(null);
			portsHandler.SetProject(null);
		}
	}

	public void AttachRack(RackHost2 rack)
	{
		// A view binds to one host for its lifetime; a second call throws instead of rebinding.
		if (rackHost != null)
		{
			throw new InvalidOperationException("DataContext can only be assigned once");
		}
		rackHost = rack;
		DebugName = rackHost.ReadName();
		inputIndicator.SetIsActive(rackHost.HasPendingInputs);
		activityIndicator.SetIsActive(rackHost.HasActiveRack);
		// Subscribing before the first paint means no change after that paint is missed.
		rackHost.AddContentChanged(UpdateFromRack);
		UpdateFromRack();
		// The ports handler gets the rack loaded at attach time, which may be null; UpdateFromRack
		// does not refresh it.
		portsHandler.SetProject(rackHost.GetLoadedRack());
		// These two visibilities are set only here, so later content changes do not toggle them.
		// The gain slider shows only for a loaded, song-controlled rack.
		expandButton.Visible = rackHost.HasRackContent();
		gainSlider.Visible = (rackHost.GetLoadedRack() != null && rackHost.GetLoadedRack().SongControlled);
	}

	/// <summary>
	/// Writes the rack back to its own path. Any exception becomes an error box and a false result,
	/// so the caller can abort its action.
	/// </summary>
	public static bool SaveSong(Rack rack)
	{
		try
		{
			rack.SaveAs(rack.GetFilePath(), true);
			return true;
		}
		catch (Exception ex)
		{
			MessageBox.Error($"Failed to save rack file '{rack.GetFilePath()}'.\n{ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// Returns true when the caller may proceed: no rack, no changes, auto-save set to false, a
	/// successful save, or the user declining to save. Returns false on a failed save or a
	/// cancelled prompt.
	/// </summary>
	public static bool ConfirmSave(Rack rack, ItemActionKind kind)
	{
		if (rack == null)
		{
			return true;
		}
		if (!rack.IsModifiedFlag())
		{
			return true;
		}
		// The general auto-save setting applies unless the action is a MIDI operation or a
		// set-list change. In those cases the kind's own setting replaces it, even when that
		// setting is unset.
		bool? autoSaveSongs = AppHost.Shell.AutoSaveSongs;
		switch (kind)
		{
		case ItemActionKind.MidiOperation:
			autoSaveSongs = AppHost.Shell.AutoSaveSongsFromMidi;
			break;
		case ItemActionKind.SetList:
			autoSaveSongs = AppHost.Shell.AutoSaveSongsFromSetList;
			break;
		}
		// A set value decides without asking; only a null setting reaches the prompt.
		if (autoSaveSongs.HasValue)
		{
			if (autoSaveSongs.Value)
			{
				return SaveSong(rack);
			}
			return true;
		}
		switch (MessageBox.PromptYesNoCancel(string.Format(Localizer.Localize("Do you wish to save your changes to rack file '{0}'?"), Path.GetFileNameWithoutExtension(rack.GetFilePath()))))
		{
		case MessageBox.Result.Yes:
			return SaveSong(rack);
		case MessageBox.Result.No:
			return true;
		default:
			return false;
		}
	}

	private void ApplyRunMode(RunMode mode)
	{
		// The mode change is attempted first, and any load error left afterwards is reported; the
		// run mode is not reverted here.
		rackHost.ChangeRunMode(mode);
		if (rackHost.HasLoadError())
		{
			MessageBox.Error(rackHost.GetLoadError());
		}
	}

	private void ToggleRunMode()
	{
		ApplyRunMode((rackHost.GetRunMode() == RunMode.Running) ? RunMode.Suspended : RunMode.Running);
	}

	private bool ShowSongPopup()
	{
		if (rackHost.GetLoadedRack() == null)
		{
			return false;
		}
		// List items are state indexes 0..Count-1, and FormatSongItem and SelectSongItem look up
		// the state by that index on each call.
		TextListView<int> songList = new TextListView<int>
		{
			TextSelector = FormatSongItem,
			ItemClickHandler = SelectSongItem,
			LoadItems = Enumerable.Range(0, rackHost.GetLoadedRack().GetStates().Count)
		};
		ListPopup popup = new ListPopup(Localizer.Localize("Choose Song"), songList);
		popup.SetSelectedIndex(rackHost.GetLoadedRack().GetStates().IndexOf(rackHost.GetLoadedRack().GetCurrentState()));
		// The header checkbox is added only when the edition supports song-controlled racks and
		// this rack is song controlled. Toggling it writes the reset-state flag straight to the
		// host.
		if (AppInfo.HasEdition(FeatureFlag.SongControlledRacks) && rackHost.GetLoadedRack().SongControlled)
		{
			ToggleCheckBox onlyWhenLoaded = null;
			LinearLayout linearLayout = new LinearLayout(Orientation.Horizontal)
			{
				Width = -1.0,
				Height = -2.0,
				Background = GuiTheme.ButtonFaceColor,
				Padding = new EdgeInsets(5.0, 6.0, 5.0, 4.0),
				Spacing = 5.0,
				InitSubViews = new View[1]
				{
					(onlyWhenLoaded = new ToggleCheckBox(Localizer.Localize("Only apply when song loaded"))
					{
						Width = -1.0,
						StateChecked = rackHost.GetResetRackState(),
						Click = delegate
						{
							rackHost.SetResetRackState(onlyWhenLoaded.StateChecked);
						}
					})
				}
			};
			popup.SetHeaderView(linearLayout);
		}
		popup.Anchor(songButton, Gravity.Right);
		((PopupWindow)popup).Track();
		return true;
	}

	private bool SelectSongByNumber(string text)
	{
		int number;
		// The text must parse as a program number matching a state ID in the loaded rack; any
		// failure returns false and changes nothing.
		if (!ProgramNumberConverter.TryParseProgramNumber(text, out number))
		{
			return false;
		}
		if (rackHost.GetLoadedRack() == null)
		{
			return false;
		}
		Scene scene = rackHost.GetLoadedRack().FindStateById(number);
		if (scene == null)
		{
			return false;
		}
		rackHost.GetLoadedRack().ChangeState(scene, MakeCurrentFlags.UserInterface);
		return true;
	}

	[CommandText("edit.showEditor")]
	private string GetEditRackText()
	{
		return Localizer.Localize("Edit Rack");
	}

	[CommandState("edit.showEditor")]
	private CommandState GetEditRackState()
	{
		// Hidden rather than disabled for racks that are not routable.
		if (!rackHost.IsRoutable())
		{
			return CommandState.Hidden;
		}
		return CommandState.Normal;
	}

	[Command("edit.showEditor")]
	private void ShowEditor()
	{
		if (rackHost.GetLoadedRack() != null)
		{
			// When the host is itself a Rack, the editor navigates to the loaded rack; in any
			// other host the rack opens in the zoom pane.
			if (rackHost.GetHost() is Rack)
			{
				SuperviewOfType<RackSplitView>().NavigateTo(rackHost.GetLoadedRack());
			}
			else
			{
				SuperviewOfType<RackSplitView>().ShowInZoomPane(rackHost.GetLoadedRack());
			}
		}
	}

	[CommandState("edit.runModeRunning")]
	private CommandState GetRunningState()
	{
		// Checked only when the mode matches and there is no load error, so with a load error
		// neither run-mode item is checked.
		if (rackHost.GetRunMode() != RunMode.Running || rackHost.HasLoadError())
		{
			return CommandState.Normal;
		}
		return CommandState.Checked;
	}

	[CommandState("edit.runModeSuspended")]
	private CommandState GetSuspendedState()
	{
		if (rackHost.GetRunMode() != RunMode.Suspended || rackHost.HasLoadError())
		{
			return CommandState.Normal;
		}
		return CommandState.Checked;
	}

	[Command("edit.runModeRunning")]
	private void RunModeRunning()
	{
		ApplyRunMode(RunMode.Running);
	}

	[Command("edit.runModeSuspended")]
	private void RunModeSuspended()
	{
		ApplyRunMode(RunMode.Suspended);
	}

	[Command("edit.rackPrimaryView")]
	private void TogglePrimaryView()
	{
		rackHost.SetPrimaryView(!rackHost.GetPrimaryView());
	}

	[CommandState("edit.rackPrimaryView")]
	private CommandState GetPrimaryViewState()
	{
		if (rackHost.GetPrimaryView())
		{
			return CommandState.Checked;
		}
		return CommandState.Enabled;
	}

	[CommandState("edit.embed")]
	private CommandState GetEmbedState()
	{
		// Embedding is offered only for a loaded rack that is still file-based.
		if (rackHost.IsEmbedded() || rackHost.GetLoadedRack() == null)
		{
			return CommandState.Hidden;
		}
		return CommandState.Enabled;
	}

	[Command("edit.embed")]
	private void EmbedRack()
	{
		Rack rack = Serializer.Clone<Rack>(rackHost.GetLoadedRack());
		// The copy is taken before ReloadRack, and the callback switches the host from its file to
		// that embedded copy. Undo history is cleared afterwards, and the host is cast to
		// RackDocument.
		rackHost.ReloadRack(false, delegate
		{
			rackHost.RackFile = null;
			rackHost.EmbeddedRack = rack;
		});
		((RackDocument)rackHost.GetHost()).GetUndoManager().Reset();
	}

	[CommandState("edit.replace")]
	private CommandState GetReplaceState()
	{
		// Shown only when the host document includes embedded objects.
		if (rackHost == null || !rackHost.GetHost().IncludesEmbeddedObjects())
		{
			return CommandState.Hidden;
		}
		return CommandState.Enabled;
	}

	[Command("edit.replace")]
	private void ReplaceRack()
	{
		FileDialog fileDialog = new FileDialog
		{
			LoadFileTypes = new string[2]
			{
				Localizer.Localize("Cantabile Rack File"),
				"*.cantabilerack"
			},
			Directory = HostController.GetInstance().GetRacksFolder()
		};
		if (fileDialog.PromptOpen())
		{
			// Picking a file the document already has loaded as a rack is refused with an error.
			if (((RackDocument)rackHost.GetHost()).FindRackByFile(fileDialog.FileName) != null)
			{
				MessageBox.Error("This is the currently loaded rack.");
			}
			else
			{
				// The callback points the host at the chosen file and clears the embedded copy.
				rackHost.ReloadRack(true, delegate
				{
					rackHost.RackFile = fileDialog.FileName;
					rackHost.EmbeddedRack = null;
				});
			}
		}
	}

	public string GetTitle()
	{
		return ((IBindingSource)rackHost).GetBindingDisplayName();
	}

	bool IBindingHost.KeepsBindingObject()
	{
		return false;
	}

	object IBindingHost.GetBindingObject()
	{
		return rackHost;
	}

	[CommandState("edit.SoloControl")]
	public CommandState SoloControlState()
	{
		if (!rackHost.GetSoloControlEnabled())
		{
			return CommandState.Enabled;
		}
		return CommandState.Checked;
	}

	[Command("edit.SoloControl")]
	public void ToggleSoloControl()
	{
		rackHost.SetSoloControlEnabled(!rackHost.GetSoloControlEnabled());
	}

	private void OnStateButtonClick()
	{
		// Ctrl+Click toggles solo on this rack alone. A plain click asks the host to make this
		// rack exclusive, or to clear that, using the inverse of its current solo state.
		bool controlPressed = Keyboard.IsKeyPressed(VK_CONTROL);
		if (controlPressed)
		{
			rackHost.SetSoloEnabled(!rackHost.GetSoloEnabled());
		}
		else
		{
			rackHost.GetHost().SetExclusiveEnabled(rackHost, !rackHost.GetSoloEnabled());
		}
	}

	private void OnExpandClick()
	{
		// Expansion is changed through the enclosing TrackTreeView, not on the host directly.
		SuperviewOfType<TrackTreeView>().SetItemExpanded(rackHost, !rackHost.IsExpanded());
	}

	private void OnRackNameKeyClick()
	{
		TakeFocus();
		// Focus moves to the row first. With Alt held the dispatcher runs edit.resetSong;
		// otherwise it runs edit.setRack.
		if (Keyboard.IsKeyPressed(VK_MENU))
		{
			commands.ExecuteCommand("edit.resetSong", null);
		}
		else
		{
			commands.ExecuteCommand("edit.setRack", null);
		}
	}

	private void OnGainChanged(double value)
	{
		rackHost.Gain = (float)value;
	}

	private string FormatSongItem(int index)
	{
		// Uses the same "number - name" format as the song button, read from the state at this
		// index.
		return string.Format("{0} - {1}", ProgramNumberConverter.FormatProgramNumber(rackHost.GetLoadedRack().GetStates()[index].GetBankedProgramNumber()), rackHost.GetLoadedRack().GetStates()[index].GetName());
	}

	private void SelectSongItem(int index)
	{
		rackHost.GetLoadedRack().ChangeState(rackHost.GetLoadedRack().GetStates()[index], MakeCurrentFlags.UserInterface);
	}
}
