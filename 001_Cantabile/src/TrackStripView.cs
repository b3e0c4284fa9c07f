/*
 * Row view that displays and edits one InputPorts object. The constructor builds a fixed tree of
 * controls. BindTrack attaches the ports, subscribes UpdateControls to their content changes and
 * refreshes the display, and OnViewRetired undoes that binding. User edits go back through
 * callbacks: the slider sets input gain, the name button sets user notes, and the expand toggle
 * asks the enclosing TrackTreeView to flip expansion. Handlers that read _inputPorts assume
 * BindTrack has already run.
 */
using GuiKit;
using GuiKit.Composited;

public sealed class TrackStripView : NavigableListRow, IBindingHost, IProvideCommandTarget, IRetirableView
{
	InputPorts _inputPorts;
	ImageToggleButton _expandButton;
	MenuButton _menuButton;
	MenuButton _statusButton;
	ValueSlider _gainSlider;
	MenuButton _transposeButton;
	LevelMeter _levelMeter;
	AnimatedIconView _activityIcon;
	MenuButton _nameButton;
	/// <summary>
	/// Its project is set in BindTrack and cleared on retirement, and every command-target request
	/// is answered by it.
	/// </summary>
	PortsCommandHandler _commandHandler = new PortsCommandHandler();

	public TrackStripView() : base(ViewKind.Default)
	{
		var root = new RootLayout();

		_gainSlider = new ValueSlider();
		_gainSlider.SetLabel(Localizer.Localize("Threshold"));
		_gainSlider.ID = 9;
		_gainSlider.ValueChanged = OnGainChanged;
		_gainSlider.TooltipInfo = new TooltipInfo(Localizer.Localize("Threshold"), Localizer.Localize("Adjust the threshold at which the audio indicators light up"));

		root.InitSubViews = new View[]
		{
			new LinearLayout(GuiKit.Orientation.Horizontal)
			{
				Gravity = Gravity.Left | Gravity.Top,
				InitSubViews = new View[]
				{
					_expandButton = new ImageToggleButton(Localizer.Localize("Expand"), "expand")
					{
						MarginLeft = 5,
						TakesFocus = false,
						Click = OnExpandClicked,
						TooltipInfo = new TooltipInfo(Localizer.Localize("Toggle edit mode"), Localizer.Localize("Globally enable or disable the routing matrix editing controls" + "\n\nThis doesn't affect the internal state of Cantabile, just makes it harder to accidentally disconnect things.")),
					},
					new IconSpacerView(true),
				}
			},
			_menuButton = new MenuButton(string.Empty) { ID = 6, MenuProvider = BuildMenu },
			_statusButton = new MenuButton(string.Empty) { ID = 7 },
			new LinearLayout(GuiKit.Orientation.Horizontal)
			{
				Gravity = Gravity.Left | Gravity.Top,
				Spacing = 3,
				MarginLeft = 27,
				InitSubViews = new View[]
				{
					_gainSlider,
					_transposeButton = new MenuButton("Transpose")
					{
						ID = 10,
						Width = -1,
						Click = ExecuteTrackCommand,
						Gone = !AppInfo.HasEdition(FeatureFlag.Transpose),
						TooltipInfo = new TooltipInfo(Localizer.Localize("Transpose"), Localizer.Localize("Adjust the transpose setting")),
						Tag = new IndexSelection(TransposeController.displayName, new int[] { 8, 2, 3 }),
					},
				}
			},
			new LinearLayout(GuiKit.Orientation.Horizontal)
			{
				Gravity = Gravity.Left | Gravity.Top,
				InitSubViews = new View[]
				{
					_levelMeter = new LevelMeter()
					{
						MarginRight = 2,
						MarginLeft = 2,
						Width = 100,
						Weight = 1,
						TooltipInfo = new TooltipInfo(Localizer.Localize("Peak level"), Localizer.Localize("This is the maximum signal level detected across all sources and channels" + "\n\nDouble-click to reset")),
					},
					_activityIcon = new AnimatedIconView()
					{
						Width = -2,
						Height = -2,
						TooltipInfo = new TooltipInfo(Localizer.Localize("Activity"), Localizer.Localize("Shows the current activity state")),
					},
				}
			},
			_nameButton = new MenuButton(string.Empty)
			{
				ID = 13,
				Click = () =>
				{
					// The dialog starts from the current notes, and the notes are written back
					// only when DoModal returns true.
					var dlg = new TextInputDialog(_inputPorts.GetUserNotes());
					if (dlg.DoModal())
						_inputPorts.SetUserNotes(dlg.GetText());
				},
				TooltipInfo = new TooltipInfo(Localizer.Localize("Name"), Localizer.Localize("Click to rename")),
			},
		};

		ContentView = root;
		_gainSlider.SetKind(SliderMode.Decibels);
		SubViews.Add(ContentView);
	}

	void UpdateControls()
	{
		// Pulls all displayed state from the bound ports; runs once on bind and again on each
		// content-changed notification.
		SetAccentColor(_inputPorts.Color);

		_expandButton.StateChecked = _inputPorts.IsExpanded();

		_gainSlider.TrySetValue(_inputPorts.GetInputGain());

		_menuButton.Text = Localizer.Localize("Click the <img=0> button to perform a signal level stress test\n" +
			"Click 'Edit Mode' then right-drag between sources and targets to make connections\n" +
			"Right-click for alternate options");

		// Empty or null notes show as "-".
		_nameButton.Text = string.IsNullOrEmpty(_inputPorts.GetUserNotes()) ? "-" : _inputPorts.GetUserNotes();

		_transposeButton.Text = string.Format(Localizer.Localize("Transpose: {0}"), IntervalFormatter.FormatOffset(_inputPorts.Transpose, "0"));
	}

	protected override void OnViewRetired()
	{
		base.OnViewRetired();

		// Detaches everything BindTrack attached. The handler is removed before the field is
		// nulled because the removal goes through the ports object.
		_levelMeter.SetLevelProvider(null);
		_inputPorts.RemoveContentChanged(UpdateControls);
		_inputPorts = null;
		_commandHandler.SetProject(null);
	}

	public void BindTrack(InputPorts ports)
	{
		_inputPorts = ports;
		_inputPorts.AddContentChanged(UpdateControls);
		_levelMeter.SetLevelProvider(_inputPorts.GetRoutingSource());
		_activityIcon.StateProvider = ports.GetHostContext;

		if (AppInfo.HasEdition(FeatureFlag.Transpose))
		{
			// With the Transpose feature, the button shows only for ordered racks; without it, the
			// button stays hidden as set in the constructor.
			_transposeButton.Gone = !ports.GetHost().IsOrderedRack();
		}

		UpdateControls();
		// The as cast leaves the handler with a null project when the host is not a Rack.
		_commandHandler.SetProject(_inputPorts.GetHost() as Rack);

		// The slider's selection tag depends on the host kind and is chosen again on every bind.
		if (ports.GetHost().IsAdaRack())
			_gainSlider.Tag = new IndexSelection("gain", new int[] { 1 });
		else
			_gainSlider.Tag = new IndexSelection(TransposeController.displayName, new int[] { 1 });
	}

	public void ExecuteTrackCommand()
	{
		AppHost.Shell.GetCurrent().ExecuteCommand("EditTranspose", null);
	}

	bool IBindingHost.KeepsBindingObject()
	{
		return false;
	}

	object IBindingHost.GetBindingObject()
	{
		return _inputPorts;
	}

	/// <summary>
	/// Supplied as the menu button's MenuProvider; IsAdaRack hosts get add and remove port items
	/// ahead of the ports' command items.
	/// </summary>
	Menu BuildMenu()
	{
		if (_inputPorts.GetHost().IsAdaRack())
		{
			return new Menu((string)null)
			{
				InitItems = new MenuBase[]
				{
					new MenuItem(Localizer.Localize("Add Input Port"), "AddInputPort"),
					new MenuItem(Localizer.Localize("Remove Input Port"), "RemoveInputPort"),
					new MenuSeparator(),
					new CommandMenuItem(_inputPorts, null, false, null),
				}
			};
		}

		return new Menu((string)null)
		{
			InitItems = new MenuBase[]
			{
				new CommandMenuItem(_inputPorts, null, false, null),
			}
		};
	}

	ICommandTarget IProvideCommandTarget.GetCommandTarget(string name)
	{
		// The command name is ignored, so all names resolve to the handler's single target.
		return _commandHandler.GetCommandTarget();
	}

	void OnExpandClicked()
	{
		// Expansion is changed through the enclosing TrackTreeView rather than on the ports
		// directly, inverting the current IsExpanded state.
		SuperviewOfType<TrackTreeView>().SetItemExpanded(_inputPorts, !_inputPorts.IsExpanded());
	}

	void OnGainChanged(double value)
	{
		// The ports take gain as a float, so the slider's double value is narrowed.
		_inputPorts.SetInputGain((float)value);
	}
}
