/*
 * Shows one plugin host as a list row of buttons, sliders, a level meter and activity icons, and
 * turns clicks, keys and slider moves into calls on that host. SetPlugin binds the host once,
 * subscribes UpdateControls to its Changed and ContentChanged events and refreshes, so host state
 * flows back into every control. OnViewRetired removes those handlers, clears the host and
 * detaches the meter and icons. Command and CommandState attributes tie methods to command IDs,
 * and IProvideCommandTarget returns the dispatcher built over this view for any ID. Handlers read
 * the host field directly, so they rely on SetPlugin having run and the view not yet being
 * retired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile;
using GuiKit;
using GuiKit.Composited;
using SkiaSharp;

public sealed class PluginEditorView : NavigableListRow, IProvideCommandTarget, IBindingHost, ITitled, IRetirableView
{
	/// <summary>
	/// Each ID links a CommandState getter to its Command handler of the same ID; ShowEditor,
	/// Parameters and AudioPorts share one state getter.
	/// </summary>
	const string CommandID_ShowEditor = "edit.showEditor";
	const string CommandID_Parameters = "edit.parameters";
	const string CommandID_AudioPorts = "edit.audioPorts";
	const string CommandID_RunModeRunning = "edit.runModeRunning";
	const string CommandID_RunModeSuspended = "edit.runModeSuspended";
	const string CommandID_RunModeUnloaded = "edit.runModeUnloaded";
	const string CommandID_TogglePCSwitching = "edit.switchPresetOnProgramChange";
	const string CommandID_ReplacePlugin = "edit.replace";
	const string CommandID_TrimPluginOfUnusedPorts = "edit.trimPluginOfUnusedPorts";

	/// <summary>
	/// Key codes checked with Keyboard.IsKeyPressed at click time to pick another action: Alt
	/// unloads from the run-mode button or switches the name button's command, and Control makes
	/// the bypass button flip solo.
	/// </summary>
	const int KeyControl = 17;
	const int KeyAlt = 18;

	/// <summary>
	/// Built over this view in the constructor and handed out for every command ID; the name button
	/// and ShowEditor also run commands through it directly.
	/// </summary>
	CommandDispatcher commandDispatcher;
	ImageToggleButton editorButton;
	RunModeButton runModeButton;
	ImageToggleButton autoButton;
	StateButton bypassButton;
	MenuButton nameButton;
	MenuButton programButton;
	ImageToggleButton resetButton;
	ValueSlider gainSlider;
	ValueSlider2 expressionSlider;
	ValueSlider2 balanceSlider;
	ValueSlider2 panSlider;
	/// <summary>
	/// Host whose state every control mirrors; set by SetPlugin and cleared to null by
	/// OnViewRetired.
	/// </summary>
	PluginHost plugin;
	LevelMeter levelMeter;
	AnimatedIconView audioActivityIcon;
	AnimatedIconView midiActivityIcon;
	MenuButton notesButton;

	/// <summary>
	/// Builds and wires every child control before any host is bound, so controls show their own
	/// defaults until SetPlugin runs UpdateControls.
	/// </summary>
	public PluginEditorView() : base(default(ViewKind))
	{
		commandDispatcher = new CommandDispatcher(this);

		this.gainSlider = new ValueSlider();
		this.gainSlider.SetLabel(Localizer.Localize(StringTable2.cca(-1952142807)));
		this.gainSlider.ID = 9;
		// Slider edits reach the host through OnGainChanged, and UpdateControls writes the host's
		// gain back with TrySetValue.
		this.gainSlider.ValueChanged = this.OnGainChanged;
		this.gainSlider.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952142807)), Localizer.Localize(StringTable2.cca(-1952139322)));
		this.gainSlider.Tag = new IndexSelection(new int[] { 11 });

		this.expressionSlider = new ValueSlider2();
		// Starts at 1 with default 1, has no label, and writes its value straight to the host's
		// wet/dry balance.
		this.expressionSlider.SetValue(1);
		this.expressionSlider.SetDefaultValue(1);
		this.expressionSlider.SetLabel(null);
		this.expressionSlider.ID = 10;
		this.expressionSlider.ValueChanged = value => this.plugin.SetWetDryBalance((float)value);
		this.expressionSlider.SetUnitText(Localizer.Localize(StringTable2.cca(-1952139371)));
		this.expressionSlider.ValueToText = FormatPercent;
		// Typed text is read as a percentage, so entering 25 gives 0.25; double.Parse uses the
		// current culture and throws on text that is not a number.
		this.expressionSlider.TextToValue = text => double.Parse(text) / 100.0;
		this.expressionSlider.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952139390)), Localizer.Localize(StringTable2.cca(-1952139348)));
		this.expressionSlider.Tag = new IndexSelection(new int[] { 12 });

		this.balanceSlider = new ValueSlider2();
		this.balanceSlider.SetLabel(Localizer.Localize(StringTable2.cca(-1952131521)));
		this.balanceSlider.ID = 11;
		this.balanceSlider.ValueToText = PanFadeHelpers.FormatBalance;
		this.balanceSlider.TextToValue = PanFadeHelpers.ParseBalance;
		this.balanceSlider.SetUnitText(Localizer.Localize(StringTable2.cca(-1952131536)));
		this.balanceSlider.SetSmallStep(0.02f);
		// Rescales by 2x - 1, so 0..1 becomes -1..1, then snaps results strictly inside ±0.02 to
		// 0: 0.5 gives 0, 0.75 gives 0.5, and 0.505 gives 0.01, which snaps to 0.
		this.balanceSlider.ToInternal = value =>
		{
			value = value * 2 - 1;
			if (value > -0.02f && value < 0.02f)
				return 0;
			return value;
		};
		// Inverse of the rescale above: -1 gives 0, 0 gives 0.5, 1 gives 1.
		this.balanceSlider.FromInternal = value => (value + 1) / 2;
		this.balanceSlider.SetValue(0);
		this.balanceSlider.SetDefaultValue(0);
		this.balanceSlider.ValueChanged = this.OnBalanceChanged;
		this.balanceSlider.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952131549)), Localizer.Localize(StringTable2.cca(-1952131371)));
		this.balanceSlider.Tag = new IndexSelection(new int[] { 13 });

		this.panSlider = new ValueSlider2();
		this.panSlider.SetLabel(Localizer.Localize(StringTable2.cca(-1952131355)));
		this.panSlider.ID = 12;
		this.panSlider.ValueToText = PanFadeHelpers.FormatPan;
		this.panSlider.TextToValue = PanFadeHelpers.ParsePan;
		this.panSlider.SetSmallStep(0.02f);
		this.panSlider.SetUnitText(Localizer.Localize(StringTable2.cca(-1952131431)));
		// Same 2x - 1 rescale as the balance slider, but the snap band includes its ends, so a
		// result of exactly ±0.02 also becomes 0.
		this.panSlider.ToInternal = value =>
		{
			value = value * 2 - 1;
			if (value >= -0.02 && value <= 0.02)
				return 0;
			return value;
		};
		this.panSlider.FromInternal = value => (value + 1) / 2;
		this.panSlider.SetValue(0);
		this.panSlider.SetDefaultValue(0);
		this.panSlider.ValueChanged = this.OnPanChanged;
		this.panSlider.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952131448)), Localizer.Localize(StringTable2.cca(-1952131395)));
		this.panSlider.Tag = new IndexSelection(new int[] { 14 });

		// Six top-level children in order: a stack with the expand, audio-bypass, run-mode and
		// bypass buttons; the name button; the program button; a stack with the reset button and
		// the four sliders; a stack with the meter and the two activity icons; and the notes
		// button. The fields are assigned inside the initializer, so they are set once the
		// constructor finishes.
		this.ContentView = new RootLayout
		{
			InitSubViews = new View[]
			{
				new LinearLayout(Orientation.Vertical) {Gravity = Gravity.TopCenter, InitSubViews = new View[] {
					this.editorButton = new ImageToggleButton(Localizer.Localize(StringTable2.cca(-1952087008)), StringTable2.cca(-1952086825)) {MarginLeft=5, TakesFocus=false, Click=this.ToggleExpanded, TooltipInfo=new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952086803)), Localizer.Localize(StringTable2.cca(-1952118412))) },
					
					new IconSpacerView(false),
					
					this.autoButton = new ImageToggleButton(Localizer.Localize(StringTable2.cca(-1952140858)), StringTable2.cca(-1952140813)) {ID=2, Click=this.ToggleAudioBypass, TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952140858)), Localizer.Localize(StringTable2.cca(-1952140917))), Tag=new IndexSelection(new int[] { 1 })},

					this.runModeButton = new RunModeButton {Click=this.OnRunModeButtonClick, ID=3, TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952139689)), Localizer.Localize(StringTable2.cca(-1952139707))), Tag=new IndexSelection(new int[] { 0 })},

					// Bypass button
					this.bypassButton = new StateButton {Click=this.OnBypassButtonClick, 
									ID=5, 
									TooltipInfo= new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952119031)), Localizer.Localize(StringTable2.cca(-1952132777))), 
									Tag=new IndexSelection(new int[] { 2, 3 }), 
									MarginLeft=22},
				}},
				
				this.nameButton = new MenuButton(Localizer.Localize(StringTable2.cca(-1952132763)))
				{
					ID = 6,
					MenuProvider = this.BuildContextMenu,
					Draggable = true,
					KeyClick = () =>
					{
						// Focus moves to this row before either command runs.
						TakeFocus();
						// With Alt held it runs the command of the context menu's second item,
						// which ShowEditor also falls back to; otherwise it runs the first item's
						// command.
						if (Keyboard.IsKeyPressed(KeyAlt))
						{
							this.commandDispatcher.ExecuteCommand(StringTable2.cca(-1952089057), null);
							return;
						}
						this.commandDispatcher.ExecuteCommand(StringTable2.cca(-1952089017), null);
					},
					OnPointerPressed = this.OnNameButtonPointClick,
					TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952132763)), Localizer.Localize(StringTable2.cca(-1952139754))),
				},

				this.programButton = new MenuButton(Localizer.Localize(StringTable2.cca(-1952064328))) {ID=7, TrackPopup = this.ShowProgramPopup, FilterPredicate=this.OnProgramTextEntered, TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952139619)), Localizer.Localize(StringTable2.cca(-1952139633))), Tag=new IndexSelection(new int[] { 6, 5, 9, 10 }) },
				
				new LinearLayout(Orientation.Vertical) { 
					Gravity = Gravity.TopCenter, 
					Spacing=5,
					InitSubViews = new View[]
					{
						this.resetButton = new ImageToggleButton(Localizer.Localize(StringTable2.cca(-1952088861)), StringTable2.cca(-1952139442), StringTable2.cca(-1952139423)) {ID=8, Click=() => AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952079907), null), TakesFocus=true, TakesFocusOnClick = true, TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952088861)), Localizer.Localize(StringTable2.cca(-1952139463))), Visible=AppInfo.HasEdition(FeatureFlag.ProgramBrowser) }, 

						this.gainSlider,

						this.expressionSlider,

						this.balanceSlider,

						this.panSlider,
					}
				},

				new LinearLayout(Orientation.Vertical) { Gravity=Gravity.TopCenter, InitSubViews=new View[]
				{
					this.levelMeter = new LevelMeter {MarginRight=2, MarginLeft=2, Width=100, TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952115346)), Localizer.Localize(StringTable2.cca(-1952140256)))},

					this.audioActivityIcon = new AnimatedIconView { Width=-2, Height=-2, TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952115416)), Localizer.Localize(StringTable2.cca(-1952140058)))},
					this.midiActivityIcon = new AnimatedIconView { Width=-2, Height=-2, TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952131319)), Localizer.Localize(StringTable2.cca(-1952140113))) },
				}},

				this.notesButton = new MenuButton(string.Empty) 
				{ 
					ID = 13, 
					Click = this.EditNotes, 
					TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952088004)), Localizer.Localize(StringTable2.cca(-1952086736))),
				},
			},
		};

		this.gainSlider.SetKind(SliderMode.Gain);

		((ICollection<View>)this.SubViews).Add(this.ContentView);
	}

	/// <summary>
	/// Every command ID gets the same dispatcher, so this view's attributed methods answer all
	/// commands routed here.
	/// </summary>
	ICommandTarget IProvideCommandTarget.GetCommandTarget(string commandId)
	{
		return commandDispatcher;
	}

	/// <summary>
	/// Exactly 0 and exactly 1 get their own localized texts; anything else fills a format with
	/// both shares as percentages, so 0.3 gives 30 and 70.
	/// </summary>
	static string FormatPercent(double value)
	{
		if (value == 0)
			return Localizer.Localize(StringTable2.cca(-1952140995));
		if (value == 1)
			return Localizer.Localize(StringTable2.cca(-1952141006));
		return string.Format(Localizer.Localize(StringTable2.cca(-1952141021)), value * 100, (1 - value) * 100);
	}

	/// <summary>
	/// Builds a fresh menu on every call, so the flush-tail check mark and the edition-dependent
	/// hidden flag reflect current state. Most items carry a command ID for routing; the flush-tail
	/// and reset-ports items carry null and act through Clicked callbacks instead. It reads the
	/// host, so it needs a bound plugin.
	/// </summary>
	GuiKit.Menu BuildContextMenu()
	{
		List<MenuBase> _items = new List<MenuBase>();
		_items.AddRange(new MenuBase[]
		{
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952139912)), StringTable2.cca(-1952089017)),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952139936)), StringTable2.cca(-1952089057)),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952140028)), StringTable2.cca(-1952120336)),


			new MenuSeparator(),

			new MenuItem(Localizer.Localize(StringTable2.cca(-1952139985)), StringTable2.cca(-1952088747)),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952139812)), StringTable2.cca(-1952088732)),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952139825)), StringTable2.cca(-1952088781)),


			new MenuSeparator(),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952131928)), StringTable2.cca(-1952119288)),

			new MenuSeparator(),

			new MenuItem(StringTable2.cca(-1952139777), (string)null)
			{
				Checked = this.plugin.GetShouldFlushTailSounds(),
				Clicked = this.OnFlushTailSoundsClicked
			},


			new MenuSeparator(),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952139877)), StringTable2.cca(-1952120270)),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952094930)), StringTable2.cca(-1952079907)) {Hidden = !AppInfo.HasEdition(FeatureFlag.ProgramBrowser)},
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952139857)), StringTable2.cca(-1952108367)),


			new MenuSeparator(),

			new MenuItem(Localizer.Localize(StringTable2.cca(-1952138668)), StringTable2.cca(-1952089043)),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952138686)), StringTable2.cca(-1952118947)),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952138649)), (string)null)
			{
				// Goes through ResetAudioPorts, which asks for confirmation before anything
				// changes.
				Clicked = this.OnResetAudioPortsClicked,
			},

			new MenuSeparator(),
			new CommandMenuItem(this.plugin, null, false, null),
			new MenuSeparator(),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952086626)), StringTable2.cca(-1952086637)),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952086656)), StringTable2.cca(-1952086604)),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952066987)), StringTable2.cca(-1952067000)),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952086620)), StringTable2.cca(-1952085414)),
			new MenuSeparator(),

			new MenuItem(Localizer.Localize(StringTable2.cca(-1952085436)), StringTable2.cca(-1952085387)),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952085401)), StringTable2.cca(-1952085482)),
			new MenuSeparator(),
			new MenuItem(Localizer.Localize(StringTable2.cca(-1952086531)), StringTable2.cca(-1952086548)), 
		});

		return new GuiKit.Menu(null) {InitItems = _items};
	}

	/// <summary>
	/// Removes both change handlers so the host stops calling into a retired view, then clears the
	/// field, which also lets SetPlugin accept a new host. Does nothing when no host is bound, so
	/// repeated calls are harmless.
	/// </summary>
	protected override void OnViewRetired()
	{
		if (this.plugin != null)
		{
			this.plugin.RemoveContentChanged(this.UpdateControls);
			this.plugin.RemoveChanged(this.UpdateControls);
			this.plugin = null;

			// Unbind existing
			this.levelMeter.SetLevelProvider(null);
			this.audioActivityIcon.SetIsActive(null);
			this.midiActivityIcon.SetIsActive(null);
		}
	}

	/// <summary>
	/// A second call throws while a host is bound; after OnViewRetired clears the field, a new host
	/// is accepted. Passing null fails at the ReadName call. Handlers are added before the first
	/// UpdateControls call, so changes after that call are not missed.
	/// </summary>
	public void SetPlugin(PluginHost proc)
	{
		if (plugin != null)
			throw new InvalidOperationException(StringTable2.cca(-1952138690));

		this.plugin = proc;
		this.DebugName = plugin.ReadName();

		// The meter takes its levels from the host's scene router.
		this.levelMeter.SetLevelProvider(plugin.GetSceneRouter());

		this.audioActivityIcon.SetIsActive(plugin.HasActiveMidiBindings);
		this.midiActivityIcon.SetIsActive(plugin.HasActiveAudioBindings);

		// Watch for changes
		this.plugin.AddContentChanged(this.UpdateControls);
		this.plugin.AddChanged(this.UpdateControls);

		// Initial refresh
		this.UpdateControls();
	}

	// Update all controls after state changed
	void UpdateControls()
	{
		// The row is tinted whenever the host is not Running, including Suspended and Unloaded.
		this.SetTinted(this.plugin.GetRunMode() != RunMode.Running);
		this.SetAccentColor(this.plugin.Color);

		this.runModeButton.SetRunMode(this.plugin.GetRunMode());

		this.bypassButton.SetState(this.plugin.GetGroup());

		// The run-mode button is marked active exactly when loading failed.
		this.runModeButton.SetActive(this.plugin.HasLoadError());

		this.autoButton.StateChecked = this.plugin.GetAudioBypass();
		this.editorButton.StateChecked = this.plugin.IsExpanded();

		this.nameButton.Text = this.plugin.ReadName();

		// Load-error text takes precedence. Otherwise the number shown is GetOffset() plus
		// ProgramNumberOffset, the same display shift the popup uses, and with no instance a fixed
		// placeholder is shown.
		if (this.plugin.HasLoadError())
		{
			this.programButton.Text = Localizer.Localize(StringTable2.cca(-1952138743));
		}
		else
		{
			this.programButton.Text = this.plugin.GetPluginInstance() != null ? string.Format(StringTable2.cca(-1952078601), this.plugin.GetPluginInstance().GetOffset()+ProgramNumberConverter.ProgramNumberOffset, this.plugin.GetPluginInstance().GetMetadataText()) : StringTable2.cca(-1952062836);
		}

		this.gainSlider.TrySetValue(this.plugin.GetGain());
		this.expressionSlider.SetValue(this.plugin.GetWetDryBalance());
		// The host's pan position feeds balanceSlider and its fade position feeds panSlider,
		// matching the setters in OnBalanceChanged and OnPanChanged.
		this.balanceSlider.SetValue(this.plugin.GetPanPosition());
		this.panSlider.SetValue(this.plugin.GetFadePosition());

		// Null or empty notes show the same placeholder string used when there is no plugin
		// instance.
		this.notesButton.Text = string.IsNullOrEmpty(this.plugin.GetUserNotes()) ? StringTable2.cca(-1952062836) : this.plugin.GetUserNotes();

		// Checked when any filter channel group has something enabled; an empty group list leaves
		// it unchecked.
		this.resetButton.StateChecked = this.plugin.GetFilterChannelGroups().Any(x => x.IsAnyEnabled());
	}

	/// <summary>
	/// Alt-click always unloads; a plain click turns Running into Suspended and any other mode,
	/// including Unloaded, into Running.
	/// </summary>
	void OnRunModeButtonClick()
	{
		bool altDown = Keyboard.IsKeyPressed(KeyAlt);
		if (altDown)
		{
			ChangeRunMode(RunMode.Unloaded);
			return;
		}

		ChangeRunMode(this.plugin.GetRunMode() == RunMode.Running ? RunMode.Suspended : RunMode.Running);
	}

	/// <summary>
	/// Returns false and shows nothing when no instance is loaded. Otherwise it lists indices,
	/// labels each one with its shifted number, preselects the host's SelectedProgram, anchors the
	/// popup to the right of the program button and tracks it; a click passes the raw index to
	/// SelectProgram.
	/// </summary>
	bool ShowProgramPopup()
	{
		if (this.plugin.GetPluginInstance() == null)
			return false;

		var popup = new ListPopup(Localizer.Localize(StringTable2.cca(-1952141806)), new TextListView<int>
		{
			TextSelector = (index) => string.Format(StringTable2.cca(-1952078601), index+ProgramNumberConverter.ProgramNumberOffset, this.plugin.GetPluginInstance().GetLabel(index)),
			ItemClickHandler = this.SelectProgram,

			LoadItems = Enumerable.Range(0, this.plugin.GetPluginInstance().GetLatency()),

        });

		popup.SetSelectedIndex(this.plugin.SelectedProgram);

		popup.Anchor(this.programButton, Gravity.Right);

		popup.Track();

		return true;
	}

	/// <summary>
	/// The typed number is parsed within the range from the offset up to the program count plus the
	/// offset. The result is then reduced by the offset before it is applied as the program index.
	/// </summary>
	bool OnProgramTextEntered(string text)
	{

		// Without an instance there is nothing to seek, so it returns false.
		if (this.plugin.GetPluginInstance() == null)
			return false;

		// For example, with an offset of 1, typing 3 parses to 3, and removing the offset gives
		// index 2.
		int newProgram = IntRangeParser.ParseIntInRange(text, ProgramNumberConverter.ProgramNumberOffset, this.plugin.GetPluginInstance().GetLatency()+ProgramNumberConverter.ProgramNumberOffset)-ProgramNumberConverter.ProgramNumberOffset;
		this.plugin.GetPluginInstance().SeekTo(newProgram);
		return true;
	}

	[CommandText(CommandID_ShowEditor)]
	string GetShowEditorText()
	{
		return StringTable2.cca(-1952139912);
	}

	[CommandState(CommandID_Parameters)]
	[CommandState(CommandID_AudioPorts)]
	[CommandState(CommandID_ShowEditor)]
	CommandState GetEditorCommandState()
	{
		// Enabled only while the host reports IsRoutable.
		return this.plugin.IsRoutable() ? CommandState.Enabled : CommandState.Disabled;
	}

	[CommandState(CommandID_RunModeRunning)]
	CommandState GetRunningState()
	{
		// The run-mode command that matches GetRunMode is ticked unless loading failed, in which
		// case none of the three is ticked; all stay enabled.
		return this.plugin.GetRunMode() == RunMode.Running && !this.plugin.HasLoadError() ? CommandState.Ticked : CommandState.Enabled;
	}
	[CommandState(CommandID_RunModeSuspended)]
	CommandState GetSuspendedState()
	{
		return this.plugin.GetRunMode() == RunMode.Suspended && !this.plugin.HasLoadError() ? CommandState.Ticked : CommandState.Enabled;
	}
	[CommandState(CommandID_RunModeUnloaded)]
	CommandState GetUnloadedState()
	{
		return this.plugin.GetRunMode() == RunMode.Unloaded && !this.plugin.HasLoadError() ? CommandState.Ticked : CommandState.Enabled;
	}

	[CommandState(CommandID_TogglePCSwitching)]
	CommandState GetSwitchPresetState()
	{
		return this.plugin.GetSwitchPresetOnProgramChange() ? CommandState.Ticked: CommandState.Enabled;
	}
	[Command(CommandID_TogglePCSwitching)]
	void ToggleSwitchPreset()
	{
		// Flips the host's switch-preset-on-program-change flag, which GetSwitchPresetState shows
		// as a tick.
		this.plugin.SetSwitchPresetOnProgramChange(!this.plugin.GetSwitchPresetOnProgramChange());
	}


	/// <summary>
	/// Works as a toggle. With no instance it does nothing; if the instance is not seekable, it
	/// hands off to the Alt command of the name button. An open primary handle is closed, and only
	/// when none is open is an editor created, under the audio engine lock, which the using block
	/// releases even if Create throws.
	/// </summary>
	[Command(CommandID_ShowEditor)]
	void ShowEditor()
	{
		if (this.plugin.GetPluginInstance() == null)
			return;

		if (!this.plugin.GetPluginInstance().IsSeekable())
		{
			this.commandDispatcher.ExecuteCommand(StringTable2.cca(-1952089057), null);
			return;
		}
		

		if (this.plugin.GetPluginInstance() != null)
		{
			if (this.plugin.GetPluginInstance().GetPrimaryHandle() != null)
			{
				this.plugin.GetPluginInstance().GetPrimaryHandle().Close2();
				return;
			}

			using (HostController.GetInstance().GetAudioEngine().Lock())
			{
				PluginEditor.Create(this.plugin, false);
			}
		}
	}

	[Command(CommandID_Parameters)]
	void ShowParameters()
	{
		// Same toggle pattern with the secondary handle: an open one is closed, otherwise an
		// editor is created with true, owned by the shell, and shown.
		if (this.plugin.GetPluginInstance() != null)
		{
			if (this.plugin.GetPluginInstance().GetSecondaryHandle() != null)
			{
				this.plugin.GetPluginInstance().GetSecondaryHandle().Close2();
			}
			else
			{
				var dlg = PluginEditor.Create(this.plugin, true);
				dlg.Owner = AppHost.Shell;
				dlg.Show();
			}
		}
	}

	[Command(CommandID_AudioPorts)]
	void ShowAudioPorts()
	{
		// Opens a modal dialog over the bound host and ignores its result.
		var dlg = new ItemPickerDialog3(this.plugin);
		dlg.DoModal();
	}

	/// <summary>
	/// Applies the mode first and then checks HasLoadError, so an error reported after this change
	/// is shown in an error box; the requested mode is left as set.
	/// </summary>
	void ChangeRunMode(RunMode newState)
	{
		this.plugin.SetRunMode(newState);
		if (this.plugin.HasLoadError())
		{
			MessageBox.Error(this.plugin.GetLoadError());
		}

	}

	[Command(CommandID_RunModeRunning)]
	void SetRunningMode()
	{
		ChangeRunMode(RunMode.Running);
	}
	[Command(CommandID_RunModeSuspended)]
	void SetSuspendedMode()
	{
		ChangeRunMode(RunMode.Suspended);
	}
	[Command(CommandID_RunModeUnloaded)]
	void SetUnloadedMode()
	{
		ChangeRunMode(RunMode.Unloaded);
	}

	/// <summary>
	/// The bound host is the binding object, which is null before SetPlugin and after retirement.
	/// </summary>
	bool IBindingHost.KeepsBindingObject()
	{
		return false;
	}

	object IBindingHost.GetBindingObject()
	{
		return this.plugin;
	}

	[Command(CommandID_ReplacePlugin)]
	void ReplacePlugin()
	{
		try
		{
			// Ask for new plugin
			var dlg = new PluginSelectorDialog(HostController.GetInstance().GetCommandRouter());
			// The search is prefilled with the current PluginId; cancelling returns with nothing
			// changed.
			dlg.SetSearchText(this.plugin.PluginId);
			if (!dlg.DoModal())
				return;

			// Store channel counts
			var origInputBusses = this.plugin.GetPluginInputChannelCount();
			var origOutputBusses = this.plugin.GetPluginOutputChannelCount();

			// Replace it
			this.plugin.LoadPluginFile(dlg.GetSelectedPath());

			if (origInputBusses != this.plugin.GetPluginInputChannelCount() || origOutputBusses != this.plugin.GetPluginOutputChannelCount())
			{
				// Warn about I/O count changing
				MessageBox.Warning(Localizer.Localize(StringTable2.cca(-1952138560)));
			}

			// Refresh the UI
			AppHost.Shell.SetActiveObject(null);
			// Setting null first forces a real change of the active object even though the same
			// host is set again.
			AppHost.Shell.SetActiveObject(this.plugin);
		}
		catch (Exception x)
		{
			// Any exception from the dialog, the load or the refresh ends up in an error box
			// instead of propagating.
			MessageBox.Error(x.Message);
		}
	}

	public string GetTitle()
	{
		// The title comes from the stored name seen through IBindingSource, not from ReadName,
		// which the name button uses.
		return ((IBindingSource)this.plugin).GetStoredName();
	}

	[CommandState("edit.SoloControl")]
	public CommandState GetSoloCommandState()
	{
		// Unlike the run-mode states, this reports Unticked rather than Enabled when off.
		return this.plugin.GetSoloControl() ? CommandState.Ticked : CommandState.Unticked;
	}

	[Command("edit.SoloControl")]
	public void ToggleSolo()
	{
		this.plugin.SetSoloControl(!this.plugin.GetSoloControl());
	}

	/// <summary>
	/// Ctrl-click flips the host's own solo flag; a plain click asks the owning host to set
	/// exclusive enabling for this plugin, passing the inverse of that flag.
	/// </summary>
	void OnBypassButtonClick()
	{
		bool ctrlDown = Keyboard.IsKeyPressed(KeyControl);
		if (ctrlDown)
		{
			this.plugin.SetSolo(!this.plugin.GetSolo());
			return;
		}

		this.plugin.GetHost().SetExclusiveEnabled(this.plugin, !this.plugin.GetSolo());
	}

	/// <summary>
	/// The port list is built first so the prompt can state its count; a suffix is added unless the
	/// count is exactly 1, and declining leaves the ports unchanged.
	/// </summary>
	void ResetAudioPorts()
	{
		if (this.plugin.GetPluginInstance() == null)
			return;

		List<AudioPort> ports = ChannelLayoutBuilder.CreateChannelList(this.plugin.GetPluginInstance(), false).ToList();

		if (!MessageBox.PromptYesNo(string.Format(StringTable2.cca(-1952138475), ports.Count, ports.Count == 1 ? string.Empty : StringTable2.cca(-1952073431))))
			return;

		this.plugin.SetAudioPorts(ports);
	}


	[Command(CommandID_TrimPluginOfUnusedPorts)]
	void TrimUnusedPorts()
	{
		// Gathers connections in the host document that IsThisPlugin selects; if the host is not a
		// RackDocument, the as-cast passes null here and to the dialog.
		List<ConnectionItem> connections = ConnectionCollector.CollectConnections((object)this.plugin.GetHost() as RackDocument, this.IsThisPlugin);

		// With no connections, only an information box appears.
		if (connections.Count == 0)
		{
			MessageBox.Show(Localizer.Localize(StringTable2.cca(-1952138353)), MessageBox.Button.OK, MessageBox.Icon.Information);
			return;
		}

		var dlg = new ItemSelectionDialog2((object)this.plugin.GetHost() as RackDocument, connections);
		dlg.DoModal();
	}

	void ToggleExpanded()
	{
		// Expansion is changed on the enclosing TrackTreeView, and UpdateControls mirrors
		// IsExpanded onto editorButton.
		this.SuperviewOfType<TrackTreeView>().SetItemExpanded(this.plugin, !this.plugin.IsExpanded());
	}

	void ToggleAudioBypass()
	{
		this.plugin.SetAudioBypass(!this.plugin.GetAudioBypass());
	}

	void OnNameButtonPointClick(Vector pt)
	{
		// Pointer presses reuse the key-click path, so mouse and keyboard share the focus step and
		// the Alt check.
		this.nameButton.KeyClick.Invoke();
	}

	void OnGainChanged(double newGain)
	{
		this.plugin.SetGain((float)newGain);
	}

	void OnBalanceChanged(double newValue)
	{
		this.plugin.SetPanPosition((float)newValue);
	}
	void OnPanChanged(double newValue)
	{
		this.plugin.SetFadePosition((float)newValue);
	}

	void EditNotes()
	{
		var dlg = new TextInputDialog(this.plugin.GetUserNotes());
		// Notes change only when the dialog returns true; an empty result is stored and then shows
		// as the placeholder.
		if (dlg.DoModal())
		{
			this.plugin.SetUserNotes(dlg.GetText());
		}
	}

	void OnFlushTailSoundsClicked(MenuItem menuitem)
	{
		// The menu item's check mark reads this flag when BuildContextMenu next runs.
		this.plugin.SetShouldFlushTailSounds(!this.plugin.GetShouldFlushTailSounds());
	}

	void OnResetAudioPortsClicked(MenuItem menuitem)
	{
		ResetAudioPorts();
	}

	void SelectProgram(int selectedIndex)
	{
		// The popup hands over a zero-based index, so no offset is removed here, unlike in
		// OnProgramTextEntered.
		this.plugin.GetPluginInstance().SeekTo(selectedIndex);
	}

	bool IsThisPlugin(PluginHost test)
	{
		// Casting both sides to object forces a reference comparison and bypasses any overloaded
		// == on PluginHost.
		return (object)test == (object)this.plugin;
	}
}
