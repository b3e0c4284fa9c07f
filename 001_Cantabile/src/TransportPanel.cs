/*
 * Builds and drives one row view for a media player rack: a transport button row, name and file
 * menu buttons, four sliders, a meter row with level, activity and position, and a notes button.
 * Bind attaches the row to a rack, subscribes to its content, transport and source events, and
 * pushes the rack's current state into the controls. Slider and button handlers write changes back
 * to the rack. Commands named in the attributes are reached through the dispatcher that
 * GetCommandTarget returns. OnViewRetired unsubscribes and clears the rack reference. While the
 * rack plays, the animation timer refreshes the position label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile;
using Cantabile.Core;
using Cantabile.Racks;
using GuiKit;
using GuiKit.Composited;
using GuiKit.DataTransfer;

/// <summary>
/// Every handler except UpdatePosition and PopulateExternalTools dereferences player without a null
/// check, so they rely on Bind having run and OnViewRetired not yet having cleared it.
/// </summary>
public sealed class TransportPanel : NavigableListRow, GuiKit.IProvideCommandTarget, IBindingHost, ITitled, GuiKit.Composited.IRetirableView
{
	/// <summary>
	/// Caches whether the rack is in one of the two slave sync modes. It starts false, so the first
	/// OnContentChanged that sees a slave mode hides and disables the play and pause buttons.
	/// </summary>
	private bool isSlaved;
	
	private FileDropHandler dropHandler;
	
	private GuiKit.CommandDispatcher commandDispatcher;
	
	private ImageToggleButton expandButton;
	
	private ImageToggleButton playButton;
	
	private ImageToggleButton pauseButton;
	
	private ImageToggleButton stopButton;
	
	private StateButton soloButton;
	
	private MenuButton nameButton;
	
	private MenuButton fileButton;
	
	private ValueSlider gainSlider;
	
	private ValueSlider2 speedSlider;
	
	private ValueSlider2 balanceSlider;
	
	private ValueSlider2 fadeSlider;
	
	private MediaPlayerRack player;
	
	private LevelMeter levelMeter;
	
	private AnimatedIconView activityIcon;
	
	private GuiKit.Composited.Label positionLabel;
	
	private MenuButton notesButton;
	
	/// <summary>
	/// The last whole percentage written to positionLabel. -1 means nothing is cached, so the next
	/// non-negative percentage always rewrites the label.
	/// </summary>
	private int lastPosition;
	
	public TransportPanel () : 
			base(0)
	{
		this.lastPosition = -1;
		// The dispatcher is built around this panel, and GetCommandTarget hands out this single
		// instance whatever command name is asked for.
		this.commandDispatcher = new GuiKit.CommandDispatcher(this);
		// The same handler goes into the base DropHandler and into a field, so Bind and
		// OnViewRetired can retarget it at the rack or clear it.
		this.DropHandler = this.dropHandler = new FileDropHandler();
		this.DropFormats = new string[] {
				DataBundle.Format.FileList};
		
		RootLayout root = new RootLayout();
		// Root rows in order: transport buttons, name button, file button, slider row, meter row,
		// notes button.
		GuiKit.Composited.View[] rows = new GuiKit.Composited.View[6];
		
		LinearLayout transportRow = new LinearLayout(GuiKit.Orientation.Horizontal);
		transportRow.Gravity = GuiKit.Gravity.Top;
		GuiKit.Composited.View[] transportViews = new GuiKit.Composited.View[6];
		
		this.expandButton = new ImageToggleButton(Localizer.Localize(StringTable2.cca(-1952087008)), StringTable2.cca(-1952086825))
		{
			MarginLeft = 5,
			TakesFocus = false,
			Click = new System.Action(this.OnExpandClick),
			TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952086803)), Localizer.Localize(StringTable2.cca(-1952118412)))
		};
		transportViews[0] = this.expandButton;
		
		transportViews[1] = new IconSpacerView(false);
		
		this.playButton = new ImageToggleButton(Localizer.Localize(StringTable2.cca(-1952055517)), StringTable2.cca(-1952085035));
		this.playButton.ID = 2;
		this.playButton.SetUseRecolor(false);
		// Play, pause and stop start disabled unless the edition has the feature flag.
		// OnContentChanged restores this edition-based state when the rack leaves a slave mode.
		this.playButton.StateDisabled = !AppInfo.HasEdition(FeatureFlag.Highest);
		this.playButton.Click = new System.Action(this.OnPlayClick);
		this.playButton.TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952055517)), Localizer.Localize(StringTable2.cca(-1952133072)));
		this.playButton.Tag = new IndexSelection(new System.Int32[] {0, 3, 4});
		transportViews[2] = this.playButton;
		
		this.pauseButton = new ImageToggleButton(Localizer.Localize(StringTable2.cca(-1952055352)), StringTable2.cca(-1952132920));
		this.pauseButton.ID = 3;
		this.pauseButton.StateDisabled = !AppInfo.HasEdition(FeatureFlag.Highest);
		this.pauseButton.SetUseRecolor(false);
		this.pauseButton.Click = new System.Action(this.OnPauseClick);
		this.pauseButton.TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952055352)), Localizer.Localize(StringTable2.cca(-1952132895)));
		this.pauseButton.Tag = new IndexSelection(new System.Int32[] {1, 3});
		transportViews[3] = this.pauseButton;
		
		this.stopButton = new ImageToggleButton(Localizer.Localize(StringTable2.cca(-1952055311)), StringTable2.cca(-1952132935));
		this.stopButton.ID = 4;
		this.stopButton.StateDisabled = !AppInfo.HasEdition(FeatureFlag.Highest);
		this.stopButton.SetUseRecolor(false);
		this.stopButton.Click = new System.Action(this.OnStopClick);
		this.stopButton.TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952055311)), Localizer.Localize(StringTable2.cca(-1952105651)));
		this.stopButton.Tag = new IndexSelection(new System.Int32[] {2, 4});
		transportViews[4] = this.stopButton;
		
		this.soloButton = new StateButton();
		this.soloButton.Click = new System.Action(this.OnSoloClick);
		this.soloButton.ID = 5;
		this.soloButton.TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952119031)), Localizer.Localize(StringTable2.cca(-1952132777)));
		this.soloButton.Tag = new IndexSelection(new System.Int32[] {6, 7});
		transportViews[5] = this.soloButton;
		
		transportRow.InitSubViews = transportViews;
		rows[0] = transportRow;
		
		// The name button opens the menu from BuildMenu, and both keyboard activation and pointer
		// press run OnNameKeyClick.
		this.nameButton = new MenuButton(Localizer.Localize(StringTable2.cca(-1952132740)))
		{
			ID = 6,
			MenuProvider = new System.Func<GuiKit.Menu>(this.BuildMenu),
			Draggable = true,
			KeyClick = new System.Action(this.OnNameKeyClick),
			OnPointerPressed = new System.Action<GuiKit.Vector>(this.OnNameActivate),
			TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952132763)), Localizer.Localize(StringTable2.cca(-1952132841)))
		};
		rows[1] = this.nameButton;
		
		this.fileButton = new MenuButton(Localizer.Localize(StringTable2.cca(-1952064328)));
		this.fileButton.ID = 7;
		// The file button shows the list popup from ShowFilePopup, and typed text goes to
		// OnFileTextEntered.
		this.fileButton.TrackPopup = new System.Func<bool>(this.ShowFilePopup);
		this.fileButton.FilterPredicate = new System.Func<System.String, bool>(this.OnFileTextEntered);
		this.fileButton.TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952097430)), Localizer.Localize(StringTable2.cca(-1952132663)));
		this.fileButton.Tag = new IndexSelection(new System.Int32[] {14, 13, 15, 16});
		rows[2] = this.fileButton;
		
		LinearLayout sliderRow = new LinearLayout(GuiKit.Orientation.Horizontal);
		sliderRow.Gravity = GuiKit.Gravity.Top;
		sliderRow.Spacing = 5;
		// The left margin shifts the slider row relative to the transport row above it.
		sliderRow.MarginLeft = 27;
		GuiKit.Composited.View[] sliderViews = new GuiKit.Composited.View[4];
		
		this.gainSlider = new ValueSlider();
		this.gainSlider.SetLabel(Localizer.Localize(StringTable2.cca(-1952132710)));
		this.gainSlider.ID = 9;
		this.gainSlider.ValueChanged = new System.Action<System.Double>(this.OnGainChanged);
		this.gainSlider.TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952132733)), Localizer.Localize(StringTable2.cca(-1952132684)));
		this.gainSlider.Tag = new IndexSelection(new System.Int32[] {9});
		sliderViews[0] = this.gainSlider;
		
		this.speedSlider = new ValueSlider2();
		this.speedSlider.SetLabel(Localizer.Localize(StringTable2.cca(-1952131506)));
		// The default and starting value is 1 as a speed, not a slider position. FromInternal maps
		// it to position 0.5.
		this.speedSlider.SetDefaultValue(1);
		this.speedSlider.ID = 10;
		// Each converter delegate is created once and kept in a static field of ValueConverters,
		// so every panel reuses the same instance. The ?? assignment only builds it when the field
		// is still null.
		this.speedSlider.ValueToText = TransportPanel.ValueConverters.FormatPercentFunc ?? (TransportPanel.ValueConverters.FormatPercentFunc = new System.Func<System.Double, System.String>(TransportPanel.ValueConverters.Instance.FormatPercent));
		this.speedSlider.TextToValue = TransportPanel.ValueConverters.ParsePercentFunc ?? (TransportPanel.ValueConverters.ParsePercentFunc = new System.Func<System.String, System.Double>(TransportPanel.ValueConverters.Instance.ParsePercent));
		this.speedSlider.SetUnitText(Localizer.Localize(StringTable2.cca(-1952131459)));
		// The step is the float value 0.01 widened to double, hence the long decimal.
		this.speedSlider.SetSmallStep(0.009999999776482582);
		// Maps slider position to speed in two linear pieces with a snap around 1. Position 0.25
		// gives 0.1 + 0.9 * 0.5 = 0.55, and 0.75 gives 1 + 0.25 * 3 = 1.75.
		this.speedSlider.ToInternal = TransportPanel.ValueConverters.GainToLinearFunc ?? (TransportPanel.ValueConverters.GainToLinearFunc = new System.Func<System.Double, System.Double>(TransportPanel.ValueConverters.Instance.ToLinearGain));
		this.speedSlider.FromInternal = TransportPanel.ValueConverters.GainFromLinearFunc ?? (TransportPanel.ValueConverters.GainFromLinearFunc = new System.Func<System.Double, System.Double>(TransportPanel.ValueConverters.Instance.FromLinearGain));
		this.speedSlider.SetValue(1);
		this.speedSlider.ValueChanged = new System.Action<System.Double>(this.OnSpeedChanged);
		this.speedSlider.TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952131466)), Localizer.Localize(StringTable2.cca(-1952131478)));
		this.speedSlider.Tag = new IndexSelection(new System.Int32[] {10});
		sliderViews[1] = this.speedSlider;
		
		this.balanceSlider = new ValueSlider2();
		this.balanceSlider.SetLabel(Localizer.Localize(StringTable2.cca(-1952131521)));
		this.balanceSlider.ID = 11;
		this.balanceSlider.ValueToText = new System.Func<System.Double, System.String>(PanFadeHelpers.FormatBalance);
		this.balanceSlider.TextToValue = new System.Func<System.String, System.Double>(PanFadeHelpers.ParseBalance);
		this.balanceSlider.SetUnitText(Localizer.Localize(StringTable2.cca(-1952131536)));
		this.balanceSlider.SetSmallStep(0.019999999552965164);
		// Maps position 0..1 to -1..1, snapping values just around the centre to 0. Position 0.5
		// gives 0, and 0.25 gives -0.5.
		this.balanceSlider.ToInternal = TransportPanel.ValueConverters.PanToCurveFunc ?? (TransportPanel.ValueConverters.PanToCurveFunc = new System.Func<System.Double, System.Double>(TransportPanel.ValueConverters.Instance.ToPanCurve));
		this.balanceSlider.FromInternal = TransportPanel.ValueConverters.PanFromCurveFunc ?? (TransportPanel.ValueConverters.PanFromCurveFunc = new System.Func<System.Double, System.Double>(TransportPanel.ValueConverters.Instance.FromPanCurve));
		this.balanceSlider.SetDefaultValue(0);
		this.balanceSlider.SetValue(0);
		this.balanceSlider.ValueChanged = new System.Action<System.Double>(this.OnBalanceChanged);
		this.balanceSlider.TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952131549)), Localizer.Localize(StringTable2.cca(-1952131371)));
		this.balanceSlider.Tag = new IndexSelection(new System.Int32[] {12});
		sliderViews[2] = this.balanceSlider;
		
		this.fadeSlider = new ValueSlider2();
		this.fadeSlider.SetLabel(Localizer.Localize(StringTable2.cca(-1952131355)));
		this.fadeSlider.ID = 12;
		this.fadeSlider.ValueToText = new System.Func<System.Double, System.String>(PanFadeHelpers.FormatPan);
		this.fadeSlider.TextToValue = new System.Func<System.String, System.Double>(PanFadeHelpers.ParsePan);
		this.fadeSlider.SetSmallStep(0.019999999552965164);
		this.fadeSlider.SetUnitText(Localizer.Localize(StringTable2.cca(-1952131431)));
		// Uses the same linear map as balanceSlider, but its dead zone around 0 includes its
		// bounds.
		this.fadeSlider.ToInternal = TransportPanel.ValueConverters.BalanceToCurveFunc ?? (TransportPanel.ValueConverters.BalanceToCurveFunc = new System.Func<System.Double, System.Double>(TransportPanel.ValueConverters.Instance.ToBalanceCurve));
		this.fadeSlider.FromInternal = TransportPanel.ValueConverters.BalanceFromCurveFunc ?? (TransportPanel.ValueConverters.BalanceFromCurveFunc = new System.Func<System.Double, System.Double>(TransportPanel.ValueConverters.Instance.FromBalanceCurve));
		this.fadeSlider.SetValue(0);
		this.fadeSlider.SetDefaultValue(0);
		this.fadeSlider.ValueChanged = new System.Action<System.Double>(this.OnFadeChanged);
		this.fadeSlider.TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952131448)), Localizer.Localize(StringTable2.cca(-1952131395)));
		this.fadeSlider.Tag = new IndexSelection(new System.Int32[] {11});
		sliderViews[3] = this.fadeSlider;
		
		sliderRow.InitSubViews = sliderViews;
		rows[3] = sliderRow;
		
		LinearLayout meterRow = new LinearLayout(GuiKit.Orientation.Horizontal);
		meterRow.Gravity = GuiKit.Gravity.Top;
		GuiKit.Composited.View[] meterViews = new GuiKit.Composited.View[3];
		
		this.levelMeter = new LevelMeter()
		{
			MarginRight = 2,
			MarginLeft = 2,
			Width = 100,
			TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952115346)), Localizer.Localize(StringTable2.cca(-1952131252)))
		};
		meterViews[0] = this.levelMeter;
		
		this.activityIcon = new AnimatedIconView()
		{
			Width = -2,
			Height = -2,
			TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952131319)), Localizer.Localize(StringTable2.cca(-1952131283)))
		};
		meterViews[1] = this.activityIcon;
		
		this.positionLabel = new GuiKit.Composited.Label()
		{
			Width = -1,
			Height = -2,
			Text = StringTable2.cca(-1952131074),
			MeasurementText = StringTable2.cca(-1952131074),
			Gravity = GuiKit.Gravity.Bottom,
			TextColor = (GuiKit.IColor)GuiTheme.OverlayColor,
			Font = GuiTheme.DefaultFont,
			MarginRight = 3,
			TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952131085)), Localizer.Localize(StringTable2.cca(-1952131174)))
		};
		meterViews[2] = this.positionLabel;
		
		meterRow.InitSubViews = meterViews;
		rows[4] = meterRow;
		
		this.notesButton = new MenuButton(string.Empty)
		{
			ID = 13,
			Click = new System.Action(this.EditNotes),
			TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952088004)), Localizer.Localize(StringTable2.cca(-1952086736)))
		};
		rows[5] = this.notesButton;
		
		root.InitSubViews = rows;
		// ContentView has to be assigned before it is added to SubViews below.
		this.ContentView = root;
		this.gainSlider.SetKind(SliderMode.Gain);
		((System.Collections.Generic.ICollection<GuiKit.Composited.View>)(((GuiKit.Composited.View)(this)).SubViews)).Add(this.ContentView);
	}
	
	/// <summary>
	/// The command name is ignored, and every command is resolved against the same dispatcher.
	/// </summary>
	GuiKit.ICommandTarget GuiKit.IProvideCommandTarget.GetCommandTarget (string a)
	{
		return commandDispatcher;
	}
	
	/// <summary>
	/// Builds a new menu each time it opens, with a fresh SyncMenuHandlers bound to this panel. The
	/// sync submenu title is formatted with a label for the current mode. Modes other than the
	/// three listed keep the file button's label text.
	/// </summary>
	private GuiKit.Menu BuildMenu ()
	{
		TransportPanel.SyncMenuHandlers handlers = new TransportPanel.SyncMenuHandlers();
		handlers.owner = this;
		// Requires a bound rack, since the sync mode, host and resend flag are all read from
		// player.
		Cantabile.Racks.SyncMode syncMode = this.player.GetSyncMode();
		string str = Localizer.Localize(StringTable2.cca(-1952064328));
		switch (syncMode)
		{
			case Cantabile.Racks.SyncMode.Master:
			{
				str = Localizer.Localize(StringTable2.cca(-1952132022));
				break;
			}
			
			case Cantabile.Racks.SyncMode.SlaveMusicalTime:
			{
				str = Localizer.Localize(StringTable2.cca(-1952131975));
				break;
			}
			
			case Cantabile.Racks.SyncMode.SlaveRealtime:
			{
				str = Localizer.Localize(StringTable2.cca(-1952131985));
				break;
			}
		}
		GuiKit.Menu r = new GuiKit.Menu(((string)(null)));
		r.InitItems = new GuiKit.MenuBase[] {
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952132068)), StringTable2.cca(-1952089017)), 
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952132092)), StringTable2.cca(-1952120001)), 
				new GuiKit.MenuSeparator(), 
				new GuiKit.Menu(string.Format(Localizer.Localize(StringTable2.cca(-1952132061)), (object)str))
				{
					InitItems = new GuiKit.MenuBase[] {
							new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952100914)), ((string)(null)))
							{
								Checked = (syncMode == Cantabile.Racks.SyncMode.None),
								Clicked = handlers.SetSyncNone
							}, 
							new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952131896)), ((string)(null)))
							{
								Checked = (syncMode == Cantabile.Racks.SyncMode.Master),
								Clicked = handlers.SetSyncMaster,
								Hidden = !this.player.GetHost().IsOrderedRack()
							}, 
							new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952131842)), ((string)(null)))
							{
								Checked = (syncMode == Cantabile.Racks.SyncMode.SlaveRealtime),
								Clicked = handlers.SetSyncRealtime
							}, 
							new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952131866)), ((string)(null)))
							{
								Checked = (syncMode == Cantabile.Racks.SyncMode.SlaveMusicalTime),
								Clicked = handlers.SetSyncMusicalTime
							}
					}
				}, 
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952131953)), ((string)(null)))
				{
					Checked = this.player.GetResendControllers(),
					Clicked = handlers.ToggleSyncFlag
				}, 
				new GuiKit.MenuSeparator(), 
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952131928)), StringTable2.cca(-1952119288)), 
				new GuiKit.MenuSeparator(), 
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952108605)), StringTable2.cca(-1952089043)), 
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952131755)), StringTable2.cca(-1952088891)), 
				handlers.separator = new GuiKit.MenuSeparator(), 
				new CommandMenuItem(this.player, null, false, null), 
				new GuiKit.MenuSeparator(), 
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952083148)), StringTable2.cca(-1952086637)), 
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952086656)), StringTable2.cca(-1952086604)), 
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952066987)), StringTable2.cca(-1952067000)), 
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952086620)), StringTable2.cca(-1952085414)), 
				new GuiKit.MenuSeparator(), 
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952085436)), StringTable2.cca(-1952085387)), 
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952085401)), StringTable2.cca(-1952085482)), 
				new GuiKit.MenuSeparator(), 
				new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952086531)), StringTable2.cca(-1952086548))
		};
		// External tools are added on each opening, so the list reflects the rack's current file
		// at that moment rather than when the menu was built.
		r.MenuOpening = new System.Action<GuiKit.Menu>(handlers.PopulateExternalTools);
		return r;
	}
	
	/// <summary>
	/// Runs on every content change event and once from Bind. It copies all rack state shown in the
	/// row into the controls.
	/// </summary>
	private void OnContentChanged ()
	{
		string str = (this.player.SelectedFileName != null) ? string.Format(StringTable2.cca(-1952078601), (object)(this.player.GetSelectedIndex() + 1), (object)this.player.SelectedFileName) : StringTable2.cca(-1952062836);
		if (this.player.CurrentFile() != null && this.player.CurrentFile().GetCurrentPlayRange() != null)
		{
			str = ((string)(str + StringTable2.cca(-1952131776) + this.player.CurrentFile().GetCurrentPlayRange().GetName() + StringTable2.cca(-1952131717)));
		}
		
		if (this.player.GetLoadError() != null)
		{
			str = string.Format(StringTable2.cca(-1952131725), str);
		}
		
		if (!AppInfo.HasEdition(FeatureFlag.Highest))
		{
			str = StringTable2.cca(-1952131811);
		}
		
		this.soloButton.SetState(this.player.GetGroup());
		this.SetAccentColor(this.player.Color);
		this.expandButton.StateChecked = this.player.IsExpanded();
		((GuiKit.Composited.Label)this.nameButton).Text = this.player.ReadName();
		((GuiKit.Composited.Label)this.fileButton).Text = this.player.SelectedFileName;
		// Gain goes through TrySetValue, while the other sliders use SetValue with the rack's raw
		// values. Their FromInternal converters turn those values into slider positions.
		this.gainSlider.TrySetValue(this.player.Gain);
		this.speedSlider.SetValue(this.player.Speed);
		this.balanceSlider.SetValue(this.player.PanPosition);
		this.fadeSlider.SetValue(this.player.FadePosition);
		((GuiKit.Composited.Label)this.notesButton).Text = (string.IsNullOrEmpty(this.player.GetUserNotes())) ? StringTable2.cca(-1952062836) : this.player.GetUserNotes();
		this.UpdatePosition();
		// Only SlaveMusicalTime and SlaveRealtime count as slaved. None and Master both leave
		// transport control enabled.
		bool b = this.player.GetSyncMode() == Cantabile.Racks.SyncMode.SlaveMusicalTime || this.player.GetSyncMode() == Cantabile.Racks.SyncMode.SlaveRealtime;
		// Acts only when the slaved state changes. Each transition sets enabled state and
		// visibility once, and OnTransportStateChanged keeps visibility current while slaved.
		if (b != this.isSlaved)
		{
			this.isSlaved = b;
			// While slaved, only the button matching the current state stays visible. When
			// playing, play shows checked and pause is hidden. When stopped, both are hidden.
			if (b)
			{
				((GuiKit.Composited.View)this.playButton).StateDisabled = true;
				((GuiKit.Composited.View)this.pauseButton).StateDisabled = true;
				((GuiKit.LayoutElement)this.playButton).Visible = ((GuiKit.Composited.View)this.playButton).StateChecked;
				((GuiKit.LayoutElement)this.pauseButton).Visible = ((GuiKit.Composited.View)this.pauseButton).StateChecked;
			}
			else
			{
				((GuiKit.Composited.View)this.playButton).StateDisabled = !AppInfo.HasEdition(FeatureFlag.Highest);
				((GuiKit.Composited.View)this.pauseButton).StateDisabled = !AppInfo.HasEdition(FeatureFlag.Highest);
				((GuiKit.LayoutElement)this.playButton).Visible = true;
				((GuiKit.LayoutElement)this.pauseButton).Visible = true;
			}
		}
	}
	
	/// <summary>
	/// Sets the play and pause check states from the transport state. When slaved, visibility
	/// follows those checks.
	/// </summary>
	private void OnTransportStateChanged ()
	{
		((GuiKit.Composited.View)this.playButton).StateChecked = this.player.GetTransportState() == Cantabile.Core.TransportState.Playing;
		((GuiKit.Composited.View)this.pauseButton).StateChecked = this.player.GetTransportState() == Cantabile.Core.TransportState.Paused;
		if (this.isSlaved)
		{
			((GuiKit.LayoutElement)this.playButton).Visible = ((GuiKit.Composited.View)this.playButton).StateChecked;
			((GuiKit.LayoutElement)this.pauseButton).Visible = ((GuiKit.Composited.View)this.pauseButton).StateChecked;
		}
		
		// The animation timer runs only while playing and drives UpdatePosition through
		// OnAnimationTimer. On pause or stop, one final update shows where playback rests.
		if (this.player.GetTransportState() == Cantabile.Core.TransportState.Playing)
		{
			this.WantsAnimationTimer = true;
		}
		else
		{
			this.WantsAnimationTimer = false;
			this.UpdatePosition();
		}
	}
	
	/// <summary>
	/// Both arguments are ignored. Meter, activity icon and position are reread from the rack's
	/// current source.
	/// </summary>
	private void OnSourceChanged (DeviceControl a, DeviceControl b)
	{
		this.levelMeter.SetLevelProvider(this.player.GetActiveSourceHandle());
		this.activityIcon.SetIsActive(this.player.GetPlayingCheck());
		this.UpdatePosition();
	}
	
	/// <summary>
	/// Clears the drop target even if the row was never bound. Everything else runs only when a
	/// rack is attached.
	/// </summary>
	protected override void OnViewRetired ()
	{
		this.dropHandler.SetDropTarget(null);
		if (this.player != null)
		{
			// Each removal passes a new delegate built from the same method that Bind subscribed.
			this.player.RemoveContentChanged(new System.Action(this.OnContentChanged));
			this.player.RemoveTransportStateChanged(new System.Action(this.OnTransportStateChanged));
			this.player.RemoveSourceChanged(new System.Action<DeviceControl, DeviceControl>(this.OnSourceChanged));
			// With player null, Bind can run again, and UpdatePosition shows its empty state.
			this.player = null;
			this.levelMeter.SetLevelProvider(null);
			this.activityIcon.SetIsActive(null);
		}
	}
	
	/// <summary>
	/// A panel holds at most one rack at a time. A second Bind before OnViewRetired throws.
	/// </summary>
	public void Bind (MediaPlayerRack a)
	{
		if (this.player != null)
		{
			throw new System.InvalidOperationException(StringTable2.cca(-1952131831));
		}
		
		// player is set before subscribing and before the three initial refresh calls below,
		// because each of those handlers dereferences it.
		this.player = a;
		this.dropHandler.SetDropTarget(this.player);
		this.DebugName = this.player.ReadName();
		this.player.AddContentChanged(new System.Action(this.OnContentChanged));
		this.player.AddTransportStateChanged(new System.Action(this.OnTransportStateChanged));
		this.player.AddSourceChanged(new System.Action<DeviceControl, DeviceControl>(this.OnSourceChanged));
		this.OnContentChanged();
		this.OnTransportStateChanged();
		// null stands for the previous source, since there was none before binding.
		this.OnSourceChanged(null, this.player.CurrentSource());
		if (this.player.GetTransportState() == Cantabile.Core.TransportState.Playing)
		{
			this.WantsAnimationTimer = true;
		}
	}
	
	/// <summary>
	/// Returns false without a popup when unbound or when the edition lacks the flag, and true once
	/// the popup has been tracked.
	/// </summary>
	private bool ShowFilePopup ()
	{
		if (player == null)
		{
			return false;
		}
		
		if (!AppInfo.HasEdition(FeatureFlag.Highest))
		{
			return false;
		}
		
		// Items run from -1 to count - 1, and -1 is the first row. With 3 files, Range(-1, 4)
		// yields -1, 0, 1, 2.
		System.Collections.Generic.IEnumerable<System.Int32> items = System.Linq.Enumerable.Range(-1, this.player.GetFiles().Count + 1);
		TextListView<int> a = new TextListView<int>()
		{
			TextSelector = new System.Func<int, string>(this.GetFileTitle),
			ItemClickHandler = new System.Action<int>(this.OnFileActivated),
			LoadItems = items
		};
		ListPopup b = new ListPopup(Localizer.Localize(StringTable2.cca(-1952131643)), a);
		// Adding 1 maps the rack's selected index to its row, because row 0 holds the -1 item.
		// Selected index 1 highlights row 2.
		b.SetSelectedIndex(this.player.GetSelectedIndex() + 1);
		b.Anchor(((GuiKit.Composited.View)this.fileButton), GuiKit.Gravity.Bottom);
		((GuiKit.PopupWindow)b).Track();
		return true;
	}
	
	private bool OnFileTextEntered (string a)
	{
		// Returns false only when unbound. Otherwise it reports the entry as handled after
		// selecting.
		if (player == null)
		{
			return false;
		}
		
		// The typed number is one-based, up to the file count. Subtracting 1 makes an entry of 0
		// give -1, the same value as the first popup row.
		int i = IntRangeParser.ParseIntInRange(a, ((int?)(0)), ((int?)(this.player.GetFiles().Count))) - 1;
		this.player.SelectFile(i);
		return true;
	}
	
	/// <summary>
	/// Reached by command name through commandDispatcher. Its enabled state comes from
	/// GetEditState.
	/// </summary>
	[CommandAttribute("edit.audioPorts")]
	private void EditAudioPorts ()
	{
		ItemPickerDialog5 dialog = new ItemPickerDialog5(this.player);
		dialog.DoModal();
	}
	
	[CommandAttribute("edit.midiPorts")]
	private void EditMidiPorts ()
	{
		ControllerSettingsDialog dialog = new ControllerSettingsDialog(this.player);
		dialog.DoModal();
	}
	
	/// <summary>
	/// A null result when the edition lacks the flag. Otherwise it returns a fixed table string as
	/// the command text.
	/// </summary>
	[CommandTextAttribute("edit.showEditor")]
	private string GetShowEditorText ()
	{
		if (!AppInfo.HasEdition(FeatureFlag.Highest))
		{
			return null;
		}
		
		return StringTable2.cca(-1952131593);
	}
	
	/// <summary>
	/// One state method serves four command names, all disabled without the edition flag.
	/// </summary>
	[CommandStateAttribute("edit.preset")]
	[CommandStateAttribute("edit.showEditor")]
	[CommandStateAttribute("edit.midiPorts")]
	[CommandStateAttribute("edit.audioPorts")]
	private CommandState GetEditState ()
	{
		if (!AppInfo.HasEdition(FeatureFlag.Highest))
		{
			return CommandState.Disabled;
		}
		
		return CommandState.Supported;
	}
	
	[CommandAttribute("edit.showEditor")]
	private void ShowEditor ()
	{
		if (!AppInfo.HasEdition(FeatureFlag.Highest))
		{
			return;
		}
		
		MediaPlaylistDialog dialog = new MediaPlaylistDialog(this.player);
		dialog.DoModal();
	}
	
	[CommandAttribute("edit.parameters")]
	[CommandAttribute("edit.preset")]
	private void EditPreset ()
	{
		// The dialog edits a deep copy. The rack's file is replaced only when the dialog returns
		// true, so cancelling leaves it untouched.
		SongSettings settings = Serializer.DeepCopy<SongSettings>(this.player.CurrentFile());
		RecorderSettingsDialog dialog = new RecorderSettingsDialog(this.player, settings);
		if (dialog.DoModal())
		{
			this.player.ReplaceFile(settings);
		}
	}
	
	[CommandStateAttribute("edit.parameters")]
	[CommandStateAttribute("edit.preset")]
	private CommandState GetPresetEditState ()
	{
		if (!AppInfo.HasEdition(FeatureFlag.Highest))
		{
			return CommandState.Disabled;
		}
		
		if (this.player.CurrentFile() == null)
		{
			return CommandState.Disabled;
		}
		
		return CommandState.Supported;
	}
	
	[CommandTextAttribute("edit.parameters")]
	private string GetParametersText ()
	{
		return Localizer.Localize(StringTable2.cca(-1952131687));
	}
	
	/// <summary>
	/// Reports that the binding object is not kept. GetBindingObject returns the current rack, or
	/// null after retirement.
	/// </summary>
	bool IBindingHost.KeepsBindingObject ()
	{
		return false;
	}
	
	object IBindingHost.GetBindingObject ()
	{
		return this.player;
	}
	
	/// <summary>
	/// Shows playback progress as a whole percentage. Adding 0.5 before the int cast rounds it, so
	/// progress 0.424 gives 42 and 0.425 gives 43.
	/// </summary>
	private void UpdatePosition ()
	{
		if (this.player == null || this.player.CurrentSource() == null)
		{
			// Covers both an unbound panel and a rack with no source. The cache resets so the next
			// real value redraws.
			positionLabel.Text = StringTable2.cca(-1952062836);
			this.lastPosition = -1;
			return ;
		}
		
		int i = 0;
		i = (((int)((this.player.CurrentSource().GetLink().GetProgress() * 100) + 0.5)));
		// Timer ticks rewrite the label only when the whole percentage changes.
		if (i == this.lastPosition)
		{
			return ;
		}
		
		this.lastPosition = i;
		this.positionLabel.Text = string.Format(StringTable2.cca(-1952133118), (object)i);
	}
	
	/// <summary>
	/// Fires only while WantsAnimationTimer is true, which OnTransportStateChanged and Bind set
	/// only during playback.
	/// </summary>
	protected override void OnAnimationTimer ()
	{
		this.UpdatePosition();
	}
	
	/// <summary>
	/// Reads the stored name through the rack's IBindingSource interface, so it needs a bound rack.
	/// </summary>
	string ITitled.GetTitle()
	{
		return ((IBindingSource)this.player).GetStoredName();
	}
	
	/// <summary>
	/// Checked when the rack's SoloControl flag is set, otherwise Supported. ToggleSolo flips that
	/// same flag.
	/// </summary>
	[GuiKit.CommandStateAttribute("edit.SoloControl")]
	public CommandState GetSoloState ()
	{
		if (!this.player.SoloControl)
		{
			return CommandState.Supported;
		}
		
		return CommandState.Checked;
	}
	
	[GuiKit.CommandAttribute("edit.SoloControl")]
	public void ToggleSolo ()
	{
		this.player.SetSoloControl(!this.player.SoloControl);
	}
	
	/// <summary>
	/// Ctrl-click flips only this rack's Solo flag. A plain click passes the negated Solo value to
	/// the host's SetExclusiveEnabled for this rack.
	/// </summary>
	private void OnSoloClick ()
	{
		bool isControl = Keyboard.IsKeyPressed(GuiKit.KeyCode.Control);
		if (isControl)
		{
			this.player.Solo = !this.player.Solo;
			return;
		}
		
		this.player.GetHost().SetExclusiveEnabled(this.player, !this.player.Solo);
	}
	
	private void OnExpandClick ()
	{
		// Expansion goes through the enclosing TrackTreeView. The button's check state is
		// refreshed later by OnContentChanged.
		base.SuperviewOfType<TrackTreeView>().SetItemExpanded(this.player, !this.player.IsExpanded());
	}
	
	private void OnPlayClick ()
	{
		// A rack with a load error shows that error and returns before any transport call.
		if (this.player.GetLoadError() != null)
		{
			MessageBox.Error(this.player.GetLoadError());
			return ;
		}
		
		if (this.player.GetTransportState() != TransportState.Playing)
		{
			this.player.StopTransport();
		}
	}
	
	/// <summary>
	/// In a stopped state neither branch matches, so the click does nothing.
	/// </summary>
	private void OnPauseClick ()
	{
		if (this.player.GetTransportState() == TransportState.Playing)
		{
			this.player.PauseTransport();
			return;
		}
		
		if (this.player.GetTransportState() == TransportState.Paused)
		{
			this.player.StopTransport();
		}
	}
	
	private void OnStopClick ()
	{
		this.player.StartTransport();
	}
	
	/// <summary>
	/// Takes focus first, then runs one of two commands by name. Without Alt, the command is the
	/// same one as the first item of BuildMenu's menu.
	/// </summary>
	private void OnNameKeyClick ()
	{
		base.TakeFocus();
		if (GuiKit.Keyboard.IsKeyPressed(GuiKit.KeyCode.Alt))
		{
			this.commandDispatcher.ExecuteCommand(StringTable2.cca(-1952089057), null);
			return ;
		}
		
		this.commandDispatcher.ExecuteCommand(StringTable2.cca(-1952089017), null);
	}
	
	private void OnNameActivate (GuiKit.Vector a)
	{
		// Pointer position is ignored, so a press behaves exactly like keyboard activation.
		this.nameButton.KeyClick.Invoke();
	}
	
	/// <summary>
	/// Slider values arrive as double and are narrowed to float for the rack. The next three
	/// handlers do the same.
	/// </summary>
	private void OnGainChanged (double a)
	{
		this.player.Gain = (float)a;
	}
	
	private void OnSpeedChanged (double a)
	{
		this.player.Speed = (float)a;
	}
	
	private void OnBalanceChanged (double a)
	{
		this.player.PanPosition = (float)a;
	}
	
	private void OnFadeChanged (double a)
	{
		this.player.FadePosition = (float)a;
	}
	
	private void EditNotes ()
	{
		// The dialog starts from the current notes. They are written back only when it is
		// confirmed.
		TextInputDialog a = new TextInputDialog(this.player.GetUserNotes());
		if (a.DoModal())
		{
			this.player.SetUserNotes(a.GetText());
		}
	}
	
	/// <summary>
	/// Row -1 gets a fixed localized label. Other rows show a one-based number with the track name,
	/// so item 0 is numbered 1.
	/// </summary>
	private string GetFileTitle (int a)
	{
		if (a < 0)
		{
			return Localizer.Localize(StringTable2.cca(-1952100417));
		}
		return string.Format(StringTable2.cca(-1952078601), (object)(a + 1), (object)this.player.GetFiles()[a].GetTrackName());
	}
	
	/// <summary>
	/// Receives the list item itself, so -1 is passed straight to SelectFile. Any load error from
	/// the new selection is shown at once.
	/// </summary>
	private void OnFileActivated (int a)
	{
		this.player.SelectFile(a);
		if (this.player.GetLoadError() != null)
		{
			MessageBox.Error(this.player.GetLoadError());
		}
	}
	
	/// <summary>
	/// Matches audio files to tools flagged ShowOnAudioFiles and MIDI files to ShowOnMidiFiles. Any
	/// other kind, including the Nonaudio default, shows no tools.
	/// </summary>
	private sealed class ExternalToolFilter
	{
		public SourceKind toolFilterMode;
		
		public ExternalToolFilter ()
		{
		}
		
		internal bool IsToolVisible (ExternalCommand a)
		{
			{
				return this.toolFilterMode == SourceKind.Audio && a.ShowOnAudioFiles || this.toolFilterMode == SourceKind.Midi && a.ShowOnMidiFiles;
			}
		}
	}
	
	/// <summary>
	/// Captures the panel and the menu separator for one built menu. Every sync handler goes
	/// through owner.player.
	/// </summary>
	private sealed class SyncMenuHandlers
	{
		public TransportPanel owner;
		
		public GuiKit.MenuSeparator separator;
		
		public SyncMenuHandlers ()
		{
		}
		
		internal void SetSyncNone (GuiKit.MenuItem a)
		{
			owner.player.SetSyncMode(Cantabile.Racks.SyncMode.None);
		}
		
		internal void SetSyncMaster (GuiKit.MenuItem a)
		{
			owner.player.SetSyncMode(Cantabile.Racks.SyncMode.Master);
		}
		
		internal void SetSyncRealtime (GuiKit.MenuItem a)
		{
			owner.player.SetSyncMode(Cantabile.Racks.SyncMode.SlaveRealtime);
		}
		
		internal void SetSyncMusicalTime (GuiKit.MenuItem a)
		{
			owner.player.SetSyncMode(Cantabile.Racks.SyncMode.SlaveMusicalTime);
		}
		
		internal void ToggleSyncFlag (GuiKit.MenuItem a)
		{
			owner.player.SetResendControllers(!owner.player.GetResendControllers());
		}
		
		/// <summary>
		/// With no rack or no current file, the filter stays at Nonaudio, so no external tools are
		/// added.
		/// </summary>
		internal void PopulateExternalTools (GuiKit.Menu a)
		{
			TransportPanel.ExternalToolFilter filter = new TransportPanel.ExternalToolFilter();
			filter.toolFilterMode = SourceKind.Nonaudio;
			if (owner.player != null && owner.player.CurrentFile() != null)
			{
				filter.toolFilterMode = MediaPlayerRack.GetFileKind(owner.player.CurrentFile().GetFilePath());
			}
			
			// Where filters lazily, so tools are checked against the file kind fixed just above
			// when AddMenuItems enumerates them.
			ExternalCommand.AddMenuItems(a, separator, System.Linq.Enumerable.Where<ExternalCommand>((System.Collections.Generic.IEnumerable<ExternalCommand>)AppHost.Shell.ExternalTools, new System.Func<ExternalCommand, System.Boolean>(filter.IsToolVisible)));
		}
	}
	
	/// <summary>
	/// The converters keep no per-instance state. A single shared Instance supplies every method,
	/// and the static fields cache the delegates the constructor builds from them.
	/// </summary>
	[System.Serializable]
	private sealed class ValueConverters
	{
		
		public static System.Func<System.Double, System.String> FormatPercentFunc;
		
		public static System.Func<System.String, System.Double> ParsePercentFunc;
		
		public static System.Func<System.Double, System.Double> GainToLinearFunc;
		
		public static System.Func<System.Double, System.Double> GainFromLinearFunc;
		
		public static System.Func<System.Double, System.Double> PanToCurveFunc;
		
		public static System.Func<System.Double, System.Double> PanFromCurveFunc;
		
		public static System.Func<System.Double, System.Double> BalanceToCurveFunc;
		
		public static System.Func<System.Double, System.Double> BalanceFromCurveFunc;
		
		public static readonly TransportPanel.ValueConverters Instance = new TransportPanel.ValueConverters();
		
		public ValueConverters ()
		{
		}
		
		internal string FormatPercent (double a)
		{
			// Scales a fraction to a percentage before formatting, so 1 becomes 100.
			return string.Format(StringTable2.cca(-1952133118), (object)(a * 100));
		}
		
		internal double ParsePercent (string a)
		{
			// double.Parse uses the current culture and throws on text it cannot read. The result
			// is divided back to a fraction, so 150 becomes 1.5.
			return double.Parse(a) / 100;
		}
		
		/// <summary>
		/// Positions 0..0.5 map to 0.1..1 and 0.5..1 map to 1..2.5. Results from 0.97 to 1.03 snap
		/// to exactly 1, so position 0.49, which gives 0.982, returns 1.
		/// </summary>
		internal double ToLinearGain (double a)
		{
			if (a <= 0.5)
			{
				a = 0.1 + 0.9 * (a * 2);
			}
			else
			{
				a = 1 + (a - 0.5) * 2 * 1.5;
			}
			
			if (a >= 0.97 && a <= 1.03)
			{
				a = 1;
			}
			
			return a;
		}
		
		/// <summary>
		/// The inverse of the two pieces: 1 maps to 0.5, 0.1 to 0, and 2.5 to 1. The snap is not
		/// undone, so position 0.49 comes back as 0.5.
		/// </summary>
		internal double FromLinearGain (double a)
		{
			if (a <= 1)
			{
				return (a - 0.1) / 0.9 / 2;
			}
			
			return 0.5 + (a - 1) / 1.5 / 2;
		}
		
		/// <summary>
		/// The dead zone excludes its bounds and uses the float value 0.02 widened to double.
		/// </summary>
		internal double ToPanCurve (double a)
		{
			a = a * 2 - 1;
			if (a > -0.019999999552965164 && a < 0.019999999552965164)
			{
				return 0;
			}
			
			return a;
		}
		
		/// <summary>
		/// The inverse linear map: -1 gives 0, 0 gives 0.5, and 1 gives 1.
		/// </summary>
		internal double FromPanCurve (double a)
		{
			return (a + 1) / 2;
		}
		
		/// <summary>
		/// Same map as ToPanCurve, but the dead zone uses the double 0.02 and includes both bounds.
		/// </summary>
		internal double ToBalanceCurve (double a)
		{
			a = a * 2 - 1;
			if (a >= -0.02 && a <= 0.02)
			{
				return 0;
			}
			
			return a;
		}
		
		internal double FromBalanceCurve (double a)
		{
			return (a + 1) / 2;
		}
	}
}
