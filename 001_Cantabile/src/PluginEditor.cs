/*
 * Opens an editor window for one plugin host in one of two modes, fixed at construction: a native
 * plugin UI hosted in a NativeView and ticked by a 60 Hz timer, or a ListView of ParameterRow
 * items that this class supplies as its own IListProvider. Both modes share a client toolbar for
 * program, gain and menu, and a morph toolbar that stays visible only while the host has a morph
 * set. The constructor subscribes to events on the PluginHost and its NativeSession and registers
 * the window as the session's primary or secondary handle. OnClose undoes all of that through
 * doClosedMemoryOps and then disposes the window. Menu items, shortcut keys and toolbar buttons
 * reach the [Command] methods through the CommandDispatcher returned by GetCommandTarget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GuiKit;
using GuiKit.Composited;
using GuiKit.DataTransfer;

/// <summary>
/// NativeSession.IPlaybackHandle lets the plugin session close this window, bring it forward or
/// save its placement. IListProvider lets m_viewList pull its parameter rows from here in list
/// mode.
/// </summary>
public sealed class PluginEditor : Dialog, NativeSession.IPlaybackHandle, IListProvider
{
	/// <summary>
	/// Windows virtual-key code for F4, checked together with VK_MENU (Alt) so that Alt+F4 is never
	/// treated as an unhandled key for command dispatch.
	/// </summary>
	const int VK_F4 = 0x73;
	const int VK_MENU = 0x12;

	Button m_btnToggleEditor;
	View m_viewClientSep;
	Button m_btnClientNext;
	Button m_btnClientPrevious;

	/// <summary>
	/// -1 means no program has been chosen yet. OnChangeMorphABFromProgram fills it from
	/// SelectedProgram the first time it runs and afterwards keeps the last program picked in the
	/// dialog.
	/// </summary>
	int m_activeProgram = -1;
	/// <summary>
	/// Index of the parameter most recently reported to OnParameterChanged. Repeated changes to the
	/// same index leave its activity timestamp untouched until another parameter changes in
	/// between.
	/// </summary>
	int m_activeParameter = -1;
	/// <summary>
	/// Maps a parameter index to the AudioEngine.SystemTimeMS value at which it last became the
	/// active parameter. OnUpdateListCallback drops entries older than 5000 ms and feeds the rest
	/// to m_timerActivity.
	/// </summary>
	Dictionary<int, uint> m_programActivity = new Dictionary<int, uint>();
	/// <summary>
	/// Set when OnUpdateListCallback has been posted and cleared when it runs, so a burst of
	/// parameter changes produces only one pending callback.
	/// </summary>
	bool m_updateActiveParamsPosted;
	/// <summary>
	/// Indices of parameters that changed while their row was not realized in the list. Because it
	/// is a set, repeated changes to the same parameter are queued once.
	/// </summary>
	HashSet<int> m_changedParams = new HashSet<int>();
	/// <summary>
	/// Guards m_changedParams the same way m_updateActiveParamsPosted guards the activity callback,
	/// so at most one OnParametersChangedCallback is pending at a time.
	/// </summary>
	bool m_updateChangedParamsPosted;
	PluginHost m_target;
	NativeBridge m_ui;
	/// <summary>
	/// Size last passed to SetPluginContentSize, kept in the plugin's own units. It stays (0,0) in
	/// list mode, so OnMorphModeChanged treats a zero component as "no size reported yet".
	/// </summary>
	NativeBridge.FloatPoint m_ui_lastReportedSize;
	NativeView m_hostView;
	GuiKit.Timer m_timer;
	View m_viewClientToolbar;
	View m_viewMorphBar;
	ListView m_viewList;
	/// <summary>
	/// True when a list was requested or when the plugin returned no document. It never changes
	/// after the constructor, and almost every method branches on it.
	/// </summary>
	bool m_wantListView;
	/// <summary>
	/// Set only by IPlaybackHandle.Release before it calls Close, so OnClose leaves the IsOpen
	/// setting untouched when the session closes the window.
	/// </summary>
	bool m_closing;
	Button m_btnClientChoose;
	ValueSlider m_gainSlider;
	ValueSlider m_morphSlider;
	Button m_morphSingleParameterA;
	Button m_morphSingleParameterB;
	Button m_btnRandomize;
	Button m_btnConstrain;
	ValueSlider2 m_randomizeAmountSlider;
	Button m_btnClientMenu;
	CommandDispatcher m_keyHandler;
	Menu m_menu;
	/// <summary>
	/// Whether the morph position is exactly 0 or exactly 1. OnMorphPositionChanged reloads the
	/// list only when this flips, because the rows draw their morph range differently in the two
	/// cases.
	/// </summary>
	bool m_singleParameterMode;
	/// <summary>
	/// Extension, without a dot, of the last successful program export. It becomes the default
	/// extension in the next save dialog, so the first save offers a name ending in a bare dot.
	/// </summary>
	string presetFormat = String.Empty;
	/// <summary>
	/// Same role as presetFormat, but for bank exports in ExportBankFile.
	/// </summary>
	string presetBankformat = String.Empty;
	/// <summary>
	/// Handed to LearnBindingDialog as its Session. OnUpdateListCallback fills it with parameter
	/// index + 1000, most recently changed first.
	/// </summary>
	IndexSelection m_timerActivity;

	/// <summary>
	/// Builds the whole window. The toolbars must exist before Content is assembled, and m_ui must
	/// be known before the mode is fixed. The handlers registered here are removed again in
	/// doClosedMemoryOps.
	/// </summary>
	PluginEditor(PluginHost target, bool wantList)
	{
		m_target = target;

		// Set the title
		Title = m_target.ReadName();
		// Morph position is compared exactly against 0 and 1. Any value between them, for example
		// 0.5, counts as a crossfade rather than a single end.
		m_singleParameterMode = m_target.GetMorphPosition() == 0 || m_target.GetMorphPosition() == 1;

		// Ask the plugin for UI
		if (!wantList)
		{
			// A null document from the plugin means it has no native UI, so the editor falls back
			// to the parameter list even though the UI was requested.
			m_ui = target.GetPluginInstance().GetDocument();
			if (m_ui == null)
				wantList = true;
		}

		m_wantListView = wantList;

		// Created before the menu and shortcuts, because their command ids are resolved through
		// this dispatcher, which scans this instance for [Command] and [CommandState] methods.
		m_keyHandler = new CommandDispatcher(this);

		m_menu = new Menu(null)
		{
			InitItems = new MenuBase[]
			{
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952145241)), StringTable2.Get(-1952145082)),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952145048)), StringTable2.Get(-1952145133)),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952145102)), StringTable2.Get(-1952144936)),
				new MenuSeparator(),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952144898)), StringTable2.Get(-1952144927)),
				new MenuSeparator(),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952145024)), StringTable2.Get(-1952088283)),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952144988)), StringTable2.Get(-1952086604)),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952143792)), StringTable2.Get(-1952067000)),
				new MenuSeparator(),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952143745)), StringTable2.Get(-1952143769)),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952143872)), StringTable2.Get(-1952143828)),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952143667)), StringTable2.Get(-1952143621)),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952143718)), StringTable2.Get(-1952143737)),
				new MenuSeparator(),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952143708)), StringTable2.Get(-1952080044)),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952143548)), StringTable2.Get(-1952143515)),
				new MenuSeparator(),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952143612)), StringTable2.Get(-1952143578)),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952143419)), StringTable2.Get(-1952143372)),
				new MenuSeparator(),
				new MenuItem(m_wantListView ? Localizer.Localize("Show Knob View") : Localizer.Localize("Show Plugin UI"), "pluginEditor.toggleEditor"),
				new MenuItem(Localizer.Localize(StringTable2.Get(-1952144319)), StringTable2.Get(-1952144268))
			}
		};
		// Menu items are filtered through CommandAuth before the shortcut keys are attached below.
		CommandAuth.FilterMenu(m_menu);

		// Setup shortcut keys
		ShortcutKeys = new ShortcutKeys(new ShortcutKey[] {
				new ShortcutKey(StringTable2.Get(-1952144353), StringTable2.Get(-1952143769)),
				new ShortcutKey(StringTable2.Get(-1952144372), StringTable2.Get(-1952143828)),
				new ShortcutKey(StringTable2.Get(-1952144324), StringTable2.Get(-1952143621)),
				new ShortcutKey(StringTable2.Get(-1952144336), StringTable2.Get(-1952144348)),
				new ShortcutKey(StringTable2.Get(-1952144184), StringTable2.Get(-1952143737)),
				new ShortcutKey(StringTable2.Get(-1952144132), StringTable2.Get(-1952080044)),
				new ShortcutKey(StringTable2.Get(-1952128151), StringTable2.Get(-1952144268)),
				new ShortcutKey(StringTable2.Get(-1952144144), StringTable2.Get(-1952143372)),
				new ShortcutKey("=", "pluginEditor.toggleEditor"),
				new ShortcutKey(StringTable2.Get(-1952144239), StringTable2.Get(-1952086604)),
				new ShortcutKey(StringTable2.Get(-1952144252), StringTable2.Get(-1952067000))
				});
		// Runs after ShortcutKeys is assigned, so the menu is updated against the same
		// key-to-command table that the window uses for key presses.
		ShortcutKeys.UpdateMenu(m_menu, false);

		// Create the toolbars
		m_viewMorphBar = CreateMorphToolbar();
		// Both toolbars are built before Content because Content lists them as subviews and
		// HeaderHeight reads their heights. CreateClientToolbar also subscribes to host events and
		// calls OnClientActivity, which needs m_btnClientChoose.
		m_viewClientToolbar = CreateClientToolbar();

		// Track parameter changes
		m_target.GetPluginInstance().AddLevelHandler(OnParameterChanged);

		// List mode uses a vertical LinearLayout in which the list fills whatever space the two
		// toolbars leave. Every row has a fixed height of 25, matching GetItemHeight.
		if (m_wantListView)
		{
			// Setup resizable window
			Resizeable = true;

			// Setup ui
			Content = new LinearLayout(GuiKit.Orientation.Vertical)
			{
				Width = -1,
				Height = -1,
				Background = GuiTheme.ButtonFaceColor,
				InitSubViews = new View[]
				{
					m_viewClientToolbar,
					m_viewMorphBar,
					(m_viewList = new ListView()
					{
						Background = GuiTheme.ButtonFaceColor,
						Width = -1,
						Height = -1,
						ListLayout = new VerticalListLayout() { FixedItemHeight = 25 },
						ContentInsets = new GuiKit.EdgeInsets(5),
						HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar,
						VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar,
						MaxMeasuredHeight = 320,
					})
				}
			};

			// Setup the list
			m_viewList.Provider = this;

			// Registers as the secondary handle, the slot ToggleEditor looks up from the native-UI
			// editor. The native-UI branch registers as primary instead.
			m_target.GetPluginInstance().SetSecondaryHandle(this);
		}
		else
		{
			// The plugin reports its own size changes through ValueChanged. Each report goes
			// straight to SetPluginContentSize, which resizes the window and re-centres the plugin
			// view.
			m_ui.ValueChanged = OnEditorNeedsResize;
			// The window is resizable only when the plugin reports IsActive. Otherwise its size
			// follows the plugin's reported size.
			Resizeable = m_ui.IsActive();

			// Create the view
			var contentView = new EditorContentView();
			// The gray background shows around the plugin view when the window is larger than the
			// plugin and ReDockUIView centres it.
			contentView.Background = GuiKit.Color.Gray;
			// The host view is not laid out by this plain View. OnCropViewLayout places the two
			// toolbars and ReDockUIView sets the host view frame.
			contentView.InitSubViews = new View[]
			{
				m_viewClientToolbar,
				m_viewMorphBar,
				(m_hostView = new NativeView() { TakesFocus = true, OnInternalResize = OnClientResize })
			};
			// The handler is set before Content is assigned, which is why OnCropViewLayout returns
			// early while Content is still null.
			contentView.BoundsChangedHandler = OnCropViewLayout;
			Content = contentView;

			// Host the plugin UI
			m_ui.SetTarget(m_hostView.CropperHandle);
			// Called after SetTarget has given the plugin the cropper handle to attach to.
			m_hostView.FindNativeHandle();
			// Sizes the window from the plugin's initial size, which also sets
			// m_ui_lastReportedSize and positions m_hostView.
			SetPluginContentSize(m_ui.GetPoint());

			// Create a timer to keep the UI ticking
			m_timer = new GuiKit.Timer(1.0 / 60, TimerProc);
			// Ticks every 1/60 second and calls TimerProc on the UI thread. It is disposed in
			// doClosedMemoryOps.
			m_timer.Start();

			// Primary slot. ToggleEditor in a list-mode editor looks up this handle to reach the
			// native UI window.
			m_target.GetPluginInstance().SetPrimaryHandle(this);
		}

		// Make us aware when the active program changes
		m_target.GetPluginInstance().AddUpdatedHandler(OnUpdateProgramName);
		// Called once directly so the program button shows the current program before any update
		// event arrives.
		OnUpdateProgramName();

		// Seeded with the single index 1000, that is parameter 0 plus the same 1000 offset that
		// OnUpdateListCallback adds, and marked selected.
		m_timerActivity = new IndexSelection(new int[] { 1000 });
		m_timerActivity.IsSelected = true;

		// Setup tooltips
		if (AppHost.Shell.EnableTooltips)
		{
			// The popup is only installed when the shell enables tooltips, so without it the
			// TooltipInfo set on the buttons has no popup to show in.
			var tooltipPopup = new TooltipPopup();
			((CompositedHost)Client).TooltipPopup = tooltipPopup;

			// Setup TooltipPopup style
			tooltipPopup.TitleLabel.Font = GuiTheme.BoldFont;
			tooltipPopup.TitleLabel.TextColor = GuiTheme.SuccessColor;
			tooltipPopup.DescriptionLabel.Font = GuiTheme.DefaultFont;
			tooltipPopup.DescriptionLabel.TextColor = GuiTheme.SuccessColor;
			tooltipPopup.ContentView.Background = new GuiKit.Gradient(GuiTheme.FrameColor, GuiTheme.ClearColor, true);
		}

		if (m_wantListView)
		{
			// In list mode the window cannot be narrower than 450, the same width
			// SetPluginContentSize uses as its floor. The current minimum height is kept.
			MinimumSize = new GuiKit.Size(450, MinimumSize.Height);
		}
	}

	/// <summary>
	/// Opens an editor for the host. The DPI mode set here covers both construction and Show:
	/// composited for the list, unaware for a native plugin UI.
	/// </summary>
	public static PluginEditor Create(PluginHost target, bool wantList)
	{
		using (GuiKit.DpiContext.SetWindowMode(wantList ? GuiKit.DpiMode.Composited : GuiKit.DpiMode.Unaware))
		{
			var dlg = new PluginEditor(target, wantList);
			// Owning the window to the shell keeps it attached to the main application window.
			dlg.Owner = AppHost.Shell;
			dlg.Show();
			return dlg;
		}
	}

	/// <summary>
	/// Records the plugin size and sizes the window to fit it below the toolbars. Example in Scaled
	/// mode with SystemScale 2 and CompositedScale 1, plugin 800x600, both bars 28 high: content
	/// 400x300, ClientSize max(100,400) x (56+300) = 400x356.
	/// </summary>
	void SetPluginContentSize(NativeBridge.FloatPoint size)
	{
		using (GuiKit.DpiContext.ForWindow(this))
		{
			m_ui_lastReportedSize = size;
			// Width floor is 450 in list mode and 100 for a plugin UI, raised to the morph bar's
			// measured width when that bar is visible, so the bar is never cut off.
			double maxWidth = m_wantListView ? 450 : 100;
			if (m_viewMorphBar.Visible)
				maxWidth = Math.Max(maxWidth, m_viewMorphBar.Measure(0, 0).Width);

			GuiKit.Size contentSize = new GuiKit.Size(size.X, size.Y);
			// Only in Scaled DPI mode is the plugin size in system pixels, so it is divided by
			// SystemScale before the window is sized.
			if (GuiKit.SystemMetrics.DpiMode == GuiKit.DpiMode.Scaled)
				contentSize = contentSize / GuiKit.SystemMetrics.SystemScale;

			ClientSize = new GuiKit.Size(Math.Max(maxWidth, contentSize.Width) * GuiKit.SystemMetrics.CompositedScale, (HeaderHeight + contentSize.Height) * GuiKit.SystemMetrics.CompositedScale);

			// Called last because it needs the new ClientSize to work out the centring offsets.
			ReDockUIView();
		}
	}

	/// <summary>
	/// Centres the plugin view in the area below the toolbars. Example: client 500x400, header 56,
	/// content 400x300 gives dx=50 and dy=(400-56-300)/2=22, so the frame starts at (50, 78). A
	/// dimension larger than the space gets offset 0.
	/// </summary>
	void ReDockUIView()
	{
		// In list mode there is no m_hostView, so there is nothing to place.
		if (m_wantListView)
			return;

		using (GuiKit.DpiContext.ForWindow(this))
		{
			GuiKit.Size contentSize = new GuiKit.Size(m_ui_lastReportedSize.X, m_ui_lastReportedSize.Y);
			if (GuiKit.SystemMetrics.DpiMode == GuiKit.DpiMode.Scaled)
				contentSize = contentSize / GuiKit.SystemMetrics.SystemScale;

			// Plugin width smaller than the client width centres the view horizontally. Otherwise
			// it sticks to the left edge and the excess width is clipped.
			double dx = contentSize.Width < ClientSize.Width ? (ClientSize.Width - contentSize.Width) / 2 : 0;
			double dy = contentSize.Height < ClientSize.Height - HeaderHeight ? (ClientSize.Height - HeaderHeight - contentSize.Height) / 2 : 0;
			// Width and height are divided by CompositedScale, while the offsets are used as
			// computed.
			m_hostView.Frame = new GuiKit.Rectangle(dx, HeaderHeight + dy, contentSize.Width / GuiKit.SystemMetrics.CompositedScale, contentSize.Height / GuiKit.SystemMetrics.CompositedScale);
		}
	}

	/// <summary>
	/// Height of the client toolbar plus the morph bar when that bar is not Gone. With both at 28
	/// that is 56 while morphing, otherwise 28.
	/// </summary>
	double HeaderHeight { get { return m_viewClientToolbar.Height + (m_viewMorphBar.Gone ? 0 : m_viewMorphBar.Height); } }

	/// <summary>
	/// Lays both toolbars across the full width at the top of the native-UI content view. The
	/// plugin's own frame is left to ReDockUIView.
	/// </summary>
	void OnCropViewLayout()
	{
		if (Content == null)
			return;

		var c = Content as View;

		// Layout client toolbar across the top
		m_viewClientToolbar.Frame = new GuiKit.Rectangle(0, 0, c.Bounds.Width, m_viewClientToolbar.Height);

		// Layout morph toolbar below client toolbar
		m_viewMorphBar.Frame = new GuiKit.Rectangle(0, m_viewClientToolbar.Frame.Bottom, c.Bounds.Width, m_viewMorphBar.Height);
	}

	/// <summary>
	/// Separate keys let the list window and the plugin UI window remember their own placements in
	/// UISettings.
	/// </summary>
	string GetUIPlacementSettingName()
	{
		if (m_wantListView)
			return "PluginEditor_List";
		else
			return "PluginEditor_UI";
	}

	protected override void OnSizeChanged()
	{
		base.OnSizeChanged();
	}

	/// <summary>
	/// In native-UI mode focus moves into the host view so the plugin receives keyboard input as
	/// soon as the window shows. In list mode m_hostView is null.
	/// </summary>
	protected override void OnDidAppear()
	{
		base.OnDidAppear();

		if (m_hostView != null)
			m_hostView.TakeFocus();
	}

	/// <summary>
	/// Restores the saved placement, if any, before the window appears, and records the open state
	/// under a mode-specific key. OnClose sets that key back to false.
	/// </summary>
	protected override void OnWillAppear()
	{
		if (m_target.UISettings.ContainsKey(GetUIPlacementSettingName()))
			Placement = m_target.UISettings[GetUIPlacementSettingName()] as string;

		m_target.UISettings[m_wantListView ? "PluginEditor_List_IsOpen" : "PluginEditor_UI_IsOpen"] = true;

		base.OnWillAppear();
	}

	/// <summary>
	/// m_target becomes null once doClosedMemoryOps has run, and the check then skips saving the
	/// placement.
	/// </summary>
	protected override void OnWillDisappear()
	{
		if (m_target != null)
			m_target.UISettings[GetUIPlacementSettingName()] = Placement;

		base.OnWillDisappear();
	}

	/// <summary>
	/// Commands from menus, shortcuts and toolbars are routed to the dispatcher built on this
	/// instance, which invokes the attributed methods below.
	/// </summary>
	public override ICommandTarget GetCommandTarget()
	{
		return m_keyHandler;
	}

	/// <summary>
	/// Runs whenever the plugin session raises its updated event. Label format is number:name, with
	/// number = GetOffset() + ProgramNumberOffset; an offset of 4 and a ProgramNumberOffset of 1
	/// show "5:name".
	/// </summary>
	void OnUpdateProgramName()
	{
		using (GuiKit.DpiContext.ForWindow(this))
		{
			m_btnClientChoose.Text = String.Format("{0}:{1}", m_target.GetPluginInstance().GetOffset() + ProgramNumberConverter.ProgramNumberOffset, m_target.GetPluginInstance().GetMetadataText());
		}
	}

	/// <summary>
	/// Builds the right-aligned top bar and wires the host events that keep it current. The
	/// BoundsChanged handler hides lower-priority controls as the window narrows.
	/// </summary>
	View CreateClientToolbar()
	{
		var toolbar = new LinearLayout(GuiKit.Orientation.Horizontal)
		{
			Width = -1,
			Height = 28,
			Gravity = GuiKit.Gravity.CenterY | GuiKit.Gravity.Right,
			Background = new GuiKit.Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true),
			Padding = new GuiKit.EdgeInsets(3, 0, 3, 0),
		};

		// Image and tooltip depend on the mode, because the button always offers switching to the
		// other mode.
		m_btnToggleEditor = new Button(String.Empty)
		{
			Background = GuiKit.SelectDrawable.NormalPressed(m_wantListView ? StringTable2.Get(-1952144092) : StringTable2.Get(-1952144111), m_wantListView ? StringTable2.Get(-1952143975) : StringTable2.Get(-1952143934)),
			Width = 24,
			Height = 24,
			Click = ToggleEditor,
			TakesFocus = false,
			TooltipInfo = m_wantListView
				? new GuiKit.TooltipInfo(Localizer.Localize("Show Knob View"), Localizer.Localize(StringTable2.Get(-1952142733)))
				: new GuiKit.TooltipInfo(Localizer.Localize("Show Plugin UI"), Localizer.Localize(StringTable2.Get(-1952143937)))
		};

		m_viewClientSep = new View()
		{
			Width = 1,
			Height = 20,
			Background = new GuiKit.Color(GuiTheme.SuccessColor, 0.2f),
			MarginLeft = 4,
			MarginRight = 4
		};

		m_btnClientPrevious = new Button(String.Empty)
		{
			Background = GuiKit.SelectDrawable.NormalPressed(StringTable2.Get(-1952077180), StringTable2.Get(-1952077149)),
			Width = 24,
			Height = 24,
			Click = OnPreviousProgram,
			TakesFocus = false
		};

		m_btnClientNext = new Button(String.Empty)
		{
			Background = GuiKit.SelectDrawable.NormalPressed(StringTable2.Get(-1952076956), StringTable2.Get(-1952077053)),
			Width = 24,
			Height = 24,
			Click = OnNextProgram,
			TakesFocus = false
		};

		// Width -1 lets the program button take the remaining toolbar space, but never less than
		// 50. Its popup comes from ClientChooseProgram.
		m_btnClientChoose = new Button(String.Empty)
		{
			Width = -1,
			Height = 24,
			Gravity = GuiKit.Gravity.CenterY,
			MinWidth = 50,
			TrackPopup = ClientChooseProgram,
			TakesFocus = false,
		};
		m_btnClientChoose.TextColor = new GuiKit.SelectColor(GuiTheme.SuccessColor, GuiTheme.BackdropColor, null, null, null);
		m_btnClientChoose.Background = new GuiKit.SelectDrawable(GuiTheme.PanelImage, GuiTheme.ButtonDrawable, null, null, null, null, null, null, null);

		m_gainSlider = new ValueSlider();
		m_gainSlider.SetLabel(Localizer.Localize("Gain:"));
		// Each slider change is written straight to the host as a float.
		m_gainSlider.ValueChanged = (v) => m_target.SetGain((float)v);
		m_gainSlider.TakesFocus = false;

		m_btnClientMenu = new Button(String.Empty)
		{
			Background = GuiKit.SelectDrawable.NormalPressed(StringTable2.Get(-1952142629), StringTable2.Get(-1952142600)),
			Width = 24,
			Height = 24,
			TakesFocus = false,
			TrackPopup = ClientBeforeViewMenu
		};

		// Order here is the left-to-right order inside the right-aligned bar.
		toolbar.InitSubViews = new View[]
		{
			m_btnToggleEditor,
			m_viewClientSep,
			m_btnClientPrevious,
			m_btnClientNext,
			m_btnClientChoose,
			m_gainSlider,
			m_btnClientMenu
		};

		m_gainSlider.SetKind(SliderMode.Gain);

		// Each of these subscriptions has a matching Remove call in doClosedMemoryOps, which must
		// be kept in step when one is added.
		m_target.AddContentChanged(OnClientActivity);
		m_target.AddProgramChanged(OnMorphModeChanged);
		m_target.AddParameterMorphed(OnMorphChanged);
		m_target.AddMorphChanged(OnMorphPositionChanged);
		m_target.AddMorphRandomized(OnRandomizeChanged);
		// Both handlers are called once so the gain, program text and randomize controls start in
		// sync with the host.
		OnClientActivity();
		OnRandomizeChanged();

		// Hide less important buttons when the toolbar gets narrow
		toolbar.BoundsChanged += () =>
		{
			// Thresholds: below 290 previous and next are hidden, below 225 the toggle button and
			// its separator, below 180 the gain slider. At width 200 only the gain slider, program
			// button and menu button stay visible.
			m_btnToggleEditor.Gone = toolbar.Bounds.Width < 225;
			m_viewClientSep.Gone = m_btnToggleEditor.Gone;
			m_btnClientNext.Gone = toolbar.Bounds.Width < 290;
			m_btnClientPrevious.Gone = m_btnClientNext.Gone;
			m_gainSlider.Gone = toolbar.Bounds.Width < 180;
		};
		return toolbar;
	}

	/// <summary>
	/// Acts on the editor of the other mode. The list editor does nothing unless the session
	/// IsSeekable, then calls EnsureParameterEditorClosed and Close2 on the primary handle. The UI
	/// editor calls EnsureGuiEditorClosed and Close2 on the secondary handle. On a PluginEditor,
	/// Close2 activates that window.
	/// </summary>
	[Command("pluginEditor.toggleEditor")]
	void ToggleEditor()
	{
		if (m_wantListView)
		{
			if (!m_target.GetPluginInstance().IsSeekable())
				return;

			m_target.EnsureParameterEditorClosed();
			if (m_target.GetPluginInstance().GetPrimaryHandle() != null)
				m_target.GetPluginInstance().GetPrimaryHandle().Close2();
		}
		else
		{
			m_target.EnsureGuiEditorClosed();
			if (m_target.GetPluginInstance().GetSecondaryHandle() != null)
				m_target.GetPluginInstance().GetSecondaryHandle().Close2();
		}
	}

	/// <summary>
	/// Builds the A/slider/B morph controls and the randomize controls. The bar is Gone while the
	/// host has no morph set, and OnMorphModeChanged toggles it later.
	/// </summary>
	View CreateMorphToolbar()
	{
		var tb = new LinearLayout(GuiKit.Orientation.Horizontal)
		{
			Gone = !m_target.HasMorphSet(),
			Width = -1,
			Height = 28,
			Gravity = GuiKit.Gravity.CenterX | GuiKit.Gravity.CenterY,
			Background = new GuiKit.Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true),
			Padding = new GuiKit.EdgeInsets(3, 0, 3, 0),
			Spacing = 5,
		};

		// End button for position 0. It shows checked only when the morph position is exactly 0,
		// and right-clicking it opens the load menu in MorphEndButton.
		m_morphSingleParameterA = new MorphEndButton(0)
		{
			Image = new GuiKit.SelectDrawable(
				new GuiKit.ImageDrawable("Cantabile.Resources.KnobA_2x.png", GuiKit.Gravity.CenterX | GuiKit.Gravity.CenterY),
				new GuiKit.ImageDrawable("Cantabile.Resources.KnobA_Over_2x.png", GuiKit.Gravity.CenterX | GuiKit.Gravity.CenterY),
				null,
				new GuiKit.ImageDrawable("Cantabile.Resources.KnobA_2x.png", GuiKit.Gravity.CenterX | GuiKit.Gravity.CenterY, GuiTheme.SuccessColor),
				null, null, null, null, null),
			Background = new GuiKit.SelectDrawable(null, null, null, GuiTheme.PanelImage, null, null, null, null, null),
			Width = 48,
			Height = 24,
			TakesFocus = false,
			StateChecked = m_target.GetMorphPosition() == 0,
			Click = OnMorphClick,
			TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize("Morph A"), Localizer.Localize("A is the little knob on the left hand end of the morph slider.  Drag the main knob to crossfade between A and B, or right click A or B to load new A and B states."))
		};

		m_morphSlider = new ValueSlider();
		m_morphSlider.SetLabel(Localizer.Localize(StringTable2.Get(-1952142553)));
		// Slider values run from 0 to 1 and are shown as percentages with one decimal, so 0.375
		// shows "37.5%".
		m_morphSlider.ValueFormatter = (val) => String.Format("{0:f1}%", val * 100);
		// Initial position from the host. Later changes arrive through OnMorphPositionChanged.
		m_morphSlider.TrySetValue(m_target.GetMorphPosition());
		m_morphSlider.ValueChanged = OnMorphSliderChanged;
		m_morphSlider.Width = 150;
		m_morphSlider.SetPopupGravity(GuiKit.Gravity.Top);
		m_morphSlider.TakesFocus = false;
		// Major ticks at 0, 0.25, 0.5, 0.75 and 1. The end ticks take their labels from the string
		// table.
		m_morphSlider.SetSecondaryTicks(new List<ValueSlider.TickMark>()
			{
				new ValueSlider.TickMark() { Value = 0, IsMajor = true, Label = StringTable2.Get(-1952133588) },
				new ValueSlider.TickMark() { Value = 0.25, IsMajor = true, Label = "25%" },
				new ValueSlider.TickMark() { Value = 0.5, IsMajor = true, Label = "50%" },
				new ValueSlider.TickMark() { Value = 0.75, IsMajor = true, Label = "75%" },
				new ValueSlider.TickMark() { Value = 1, IsMajor = true, Label = StringTable2.Get(-1952144619) }
			});
		m_morphSlider.TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.Get(-1952142344)), Localizer.Localize(StringTable2.Get(-1952142361)));

		// Same as the A button, for position 1, clicking through OnMorphClick2.
		m_morphSingleParameterB = new MorphEndButton(1)
		{
			Image = new GuiKit.SelectDrawable(
				new GuiKit.ImageDrawable("Cantabile.Resources.KnobB_2x.png", GuiKit.Gravity.CenterX | GuiKit.Gravity.CenterY),
				new GuiKit.ImageDrawable("Cantabile.Resources.KnobB_Over_2x.png", GuiKit.Gravity.CenterX | GuiKit.Gravity.CenterY),
				null,
				new GuiKit.ImageDrawable("Cantabile.Resources.KnobB_2x.png", GuiKit.Gravity.CenterX | GuiKit.Gravity.CenterY, GuiTheme.SuccessColor),
				null, null, null, null, null),
			Background = new GuiKit.SelectDrawable(null, null, null, GuiTheme.PanelImage, null, null, null, null, null),
			Width = 48,
			Height = 24,
			TakesFocus = false,
			StateChecked = m_target.GetMorphPosition() == 1,
			Click = OnMorphClick2,
			TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize("Morph B"), Localizer.Localize("B is the little knob on the right hand end of the morph slider.  Drag the main knob to crossfade between A and B, or right click A or B to load new A and B states."))
		};

		var separator = new View()
		{
			Width = 1,
			Height = 20,
			Background = new GuiKit.Color(GuiTheme.SuccessColor, 0.2f),
			MarginLeft = 8,
			MarginRight = 4
		};

		// The 28-pixel left padding leaves room for the left-aligned icon. Width -2 is used here
		// as for m_labelNumber.
		m_btnRandomize = new Button(String.Empty)
		{
			Image = new GuiKit.SelectDrawable(
				new GuiKit.ImageDrawable(StringTable2.Get(-1952143158), GuiKit.Gravity.Left),
				new GuiKit.ImageDrawable(StringTable2.Get(-1952143130), GuiKit.Gravity.Left),
				null, null, null, null, null, null, null),
			Text = Localizer.Localize(StringTable2.Get(-1952143174)),
			Gravity = GuiKit.Gravity.CenterY | GuiKit.Gravity.Left,
		};
		m_btnRandomize.TextColor = new GuiKit.SelectColor(GuiTheme.ErrorColor, GuiTheme.SuccessColor, null, null, null);
		m_btnRandomize.Padding = new GuiKit.EdgeInsets(28, 0, 0, 0);
		m_btnRandomize.Width = -2;
		m_btnRandomize.Height = 24;
		m_btnRandomize.Click = OnRandomizeClick;
		m_btnRandomize.TakesFocus = false;

		m_btnConstrain = new Button(String.Empty)
		{
			Image = new GuiKit.SelectDrawable(
				new GuiKit.ImageDrawable(StringTable2.Get(-1952143190), GuiKit.Gravity.CenterX | GuiKit.Gravity.CenterY),
				new GuiKit.ImageDrawable(StringTable2.Get(-1952143034), GuiKit.Gravity.CenterX | GuiKit.Gravity.CenterY),
				null,
				new GuiKit.ImageDrawable(StringTable2.Get(-1952143034), GuiKit.Gravity.CenterX | GuiKit.Gravity.CenterY, GuiTheme.SuccessColor),
				null, null, null, null, null),
			Background = new GuiKit.SelectDrawable(null, null, null, GuiTheme.PanelImage, null, null, null, null, null),
			Width = 24,
			Height = 24,
			Click = OnConstrainClick,
			TakesFocus = false,
			TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.Get(-1952143078)), Localizer.Localize(StringTable2.Get(-1952143048)))
		};

		// Uses the same 0–1 to percentage formatting as the morph slider.
		m_randomizeAmountSlider = new ValueSlider2();
		m_randomizeAmountSlider.ValueToText = (val) => String.Format("{0:f1}%", val * 100);
		m_randomizeAmountSlider.TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.Get(-1952142909)), Localizer.Localize(StringTable2.Get(-1952142871)));
		m_randomizeAmountSlider.ValueChanged = OnRandomizeAmountChanged;
		m_randomizeAmountSlider.TakesFocus = false;

		tb.InitSubViews = new View[]
		{
			m_morphSingleParameterA,
			m_morphSlider,
			m_morphSingleParameterB,
			separator,
			m_btnRandomize,
			m_btnConstrain,
			m_randomizeAmountSlider
		};
		return tb;
	}

	// Randomize the plugin parameters
	[Command("pluginEditor.randomize")]
	void OnRandomize()
	{
		// Also reached from the toolbar button through OnRandomizeClick.
		m_target.RandomizeMorph();
	}

	[CommandState("pluginEditor.randomize")]
	CommandState OnRandomizeState()
	{
		// Randomizing needs a morph set, so the command is disabled without one.
		if (!m_target.HasMorphSet())
			return CommandState.Disabled;
		return CommandState.Visible;
	}

	// Load change morph A&B from current plugin state
	[Command("pluginEditor.loadBFromParameters")]
	[Command("pluginEditor.loadAFromParameters")]
	void OnChangeMorphAB(string key)
	{
		// Both load commands share this method. The key passed in decides the end: the A command
		// loads position 0, anything else loads 1.
		m_target.ApplyMorphPosition(key == "pluginEditor.loadAFromParameters" ? 0 : 1);
	}

	// Load change morph A&B from a program
	[Command("pluginEditor.loadAFromProgram")]
	[Command("pluginEditor.loadBFromProgram")]
	void OnChangeMorphABFromProgram(string key)
	{
		// Get current program in effect
		if (m_activeProgram < 0)
		{
			// First use falls back to the host's selected program. Afterwards the last program
			// picked here becomes the dialog's starting selection.
			m_activeProgram = m_target.SelectedProgram;
		}

		// Create the program selector window
		ItemPickerDialog2 dlg = new ItemPickerDialog2(m_target.GetPluginInstance(), m_activeProgram);
		// Cancelling the picker leaves both the morph position and m_activeProgram unchanged.
		if (!dlg.DoModal())
			return;

		// A or B
		m_target.SetMorphPosition(key == "pluginEditor.loadAFromProgram" ? 0 : 1);

		// Now, load new program 
		m_activeProgram = dlg.GetSelectedItem();
		// Reads the morph position back after setting it above, so the snapshot is loaded into the
		// end the command asked for.
		m_target.LoadMorphSnapshot(m_target.GetMorphPosition(), m_activeProgram);
	}

	[Command("pluginEditor.resetMorph")]
	void OnResetMorph()
	{
		m_target.SwapMorphSnapshot(m_target.GetMorphPosition());
	}

	[Command("pluginEditor.swapMorph")]
	void OnSWapMorph()
	{
		m_target.InvertMorph();
	}

	[Command("pluginEditor.disableAllMorphParameters")]
	[Command("pluginEditor.enableAllMorphParameters")]
	void OnFlipEnableAll(string strParams)
	{
		// Only the enable command sets sense to true. Disabling all first asks for confirmation,
		// and answering no changes nothing.
		bool sense = strParams == "pluginEditor.enableAllMorphParameters";

		// Confirm disable?
		if (!sense && !GuiKit.MessageBox.PromptYesNo("Are you sure you want to disable morphing for all plugin parameters?"))
			return;

		// Get all parameters and update state
		for (int i = 0; i < m_target.GetPluginInstance().GetLevelCount(); i++)
		{
			// Applies to every parameter index from 0 to GetLevelCount()-1. With no parameters the
			// loop does nothing.
			m_target.SetMorphParameter(i, sense);
		}
	}

	[CommandState("pluginEditor.disableAllMorphParameters")]
	[CommandState("pluginEditor.enableAllMorphParameters")]
	CommandState OnFlipAllState()
	{
		if (!m_target.HasMorphSet())
			return CommandState.Disabled;
		return CommandState.Visible;
	}

	[Command("pluginEditor.disableAllInactiveMorphParameters")]
	void OnDisableAllInactive(string strParams)
	{
		// Get all parameters and update state
		for (int i = 0; i < m_target.GetPluginInstance().GetLevelCount(); i++)
		{
			PluginHost.MorphParameter mi = m_target.GetMorphParameter(i);
			// Only parameters with a morph entry whose start and end values are equal, so with no
			// range to cross, are turned off. Parameters without an entry are skipped.
			if (mi != null && mi.StartValue == mi.EndValue)
			{
				m_target.SetMorphParameter(i, false);
			}
		}
	}

	/// <summary>
	/// Handler for the host's content-changed event. It resyncs the gain slider and rebuilds the
	/// program label in the same number:name format as OnUpdateProgramName.
	/// </summary>
	void OnClientActivity()
	{
		using (GuiKit.DpiContext.ForWindow(this))
		{
			// Update the slider
			m_gainSlider.TrySetValue(m_target.GetGain());

			//update text
			m_btnClientChoose.Text = String.Format("{0}:{1}", m_target.GetPluginInstance().GetOffset() + ProgramNumberConverter.ProgramNumberOffset, m_target.GetPluginInstance().GetMetadataText());
		}
	}

	/// <summary>
	/// Pulls the randomize amount and the constrain flag from the host into the morph toolbar. It
	/// is also called after the morph mode changes.
	/// </summary>
	void OnRandomizeChanged()
	{
		using (GuiKit.DpiContext.ForWindow(this))
		{
			m_randomizeAmountSlider.SetValue(m_target.GetRandomizeAmount());
			m_btnConstrain.StateChecked = m_target.GetConstrainRandomization();
		}
	}

	/// <summary>
	/// Called for each parameter change. In list mode a realized row is updated directly, while an
	/// unrealized one is queued for a posted scroll-and-refresh. Activity is always stamped when
	/// the index differs from the last one: changes to 3, 3, 5 stamp 3 once, then 5.
	/// </summary>
	void OnParameterChanged(int i, float val)
	{
		if (m_wantListView)
		{
			var item = m_viewList.FindActiveItem<ParameterRow>(i);
			if (item != null)
			{
				item.SetDisplayedValue(val);

				// Scrolling to the changed row happens only when tracking is on and the session is
				// neither updating nor busy, so bulk loads do not make the list jump.
				if (m_target.TrackParameterChanges && !m_target.GetPluginInstance().IsUpdating() && !m_target.GetPluginInstance().IsBusy())
				{
					m_viewList.EnsureItemVisible(i, 0);
				}
			}
			else if (m_target.TrackParameterChanges && !m_target.GetPluginInstance().IsUpdating() && !m_target.GetPluginInstance().IsBusy())
			{
				// The row is not realized, so the index is queued and handled later by
				// OnParametersChangedCallback.
				m_changedParams.Add(i);

				if (!m_updateChangedParamsPosted)
				{
					m_updateChangedParamsPosted = true;
					GuiKit.PostedCallback.Invoke(OnParametersChangedCallback);
				}
			}
		}

		if (m_activeParameter != i)
		{
			m_programActivity[i] = AudioEngine.SystemTimeMS();
			m_activeParameter = i;
			if (!m_updateActiveParamsPosted)
			{
				m_updateActiveParamsPosted = true;
				GuiKit.PostedCallback.Invoke(OnUpdateListCallback);
			}
		}
	}

	/// <summary>
	/// Tears down the plugin UI under the audio engine lock. m_ui is cleared first so the timer,
	/// key, wheel and activation paths see null, and ValueChanged is detached before Dispose so no
	/// resize arrives during teardown.
	/// </summary>
	void ReleaseUI()
	{
		if (m_ui != null)
		{
			using (HostController.GetInstance().GetAudioEngine().Lock())
			{
				NativeBridge ui = m_ui;
				m_ui = null;
				ui.Begin();
				ui.ValueChanged = null;
				ui.Dispose();
			}
		}
	}

	/// <summary>
	/// Undoes everything the constructor registered. Setting m_target to null at the end makes a
	/// second call return at once.
	/// </summary>
	void doClosedMemoryOps()
	{
		if (m_target == null)
			return;

		// The level handler is removed before the UI is released, so no parameter change reaches
		// rows or callbacks during teardown.
		m_target.GetPluginInstance().RemoveLevelHandler(OnParameterChanged);
		if (!m_wantListView)
		{
			ReleaseUI();
			if (m_timer != null)
				m_timer.Dispose();
		}

		// Clears the same handle slot the constructor filled, so ToggleEditor in the other editor
		// no longer finds this window.
		if (m_wantListView)
			m_target.GetPluginInstance().SetSecondaryHandle(null);
		else
			m_target.GetPluginInstance().SetPrimaryHandle(null);

		m_target.GetPluginInstance().RemoveUpdatedHandler(OnUpdateProgramName);
		m_target.RemoveContentChanged(OnClientActivity);
		m_target.RemoveProgramChanged(OnMorphModeChanged);
		m_target.RemoveParameterMorphed(OnMorphChanged);
		m_target.RemoveMorphChanged(OnMorphPositionChanged);
		m_target.RemoveMorphRandomized(OnRandomizeChanged);
		m_target = null;
	}

	/// <summary>
	/// Shows a popup of program indices 0 to GetLatency()-1, each labelled by chooseListOfPrograms
	/// and selecting through chooseProgram. A count of 0 gives an empty list. Returns false,
	/// showing nothing, when there is no plugin instance.
	/// </summary>
	bool ClientChooseProgram()
	{
		if (m_target.GetPluginInstance() == null)
			return false;

		TextListView<int> choices = new TextListView<int>()
		{
			TextSelector = chooseListOfPrograms,
			ItemClickHandler = chooseProgram
		};
		choices.LoadItems = Enumerable.Range(0, m_target.GetPluginInstance().GetLatency());

		ListPopup list = new ListPopup(Localizer.Localize("View generated by plugin"), choices);
		// Preselects the current program using the same offset that the program button label is
		// built from.
		list.SetSelectedIndex(m_target.GetPluginInstance().GetOffset());
		list.Anchor(m_btnClientChoose, GuiKit.Gravity.Bottom);
		list.Track();

		return true;
	}

	/// <summary>
	/// Opens the shared menu under the menu button. Its item states come from the [CommandState]
	/// methods.
	/// </summary>
	bool ClientBeforeViewMenu()
	{
		m_btnClientMenu.TrackPopupMenu(m_menu, GuiKit.Gravity.Bottom | GuiKit.Gravity.Left, PointerKind.Mouse);
		return true;
	}

	[Command("pluginEditor.nextProgram")]
	void OnNextProgram()
	{
		// Steps one program forward through the host. The host decides what happens at the ends of
		// the program range.
		m_target.StepProgram(+1);
	}

	[Command("pluginEditor.previousProgram")]
	void OnPreviousProgram()
	{
		m_target.StepProgram(-1);
	}

	[Command("pluginEditor.chooseProgram")]
	void OnChooseProgram()
	{
		// Goes through the button's own popup handling, so the shortcut and a click produce the
		// same popup.
		m_btnClientChoose.OnTrackPopup();
	}

	[Command("pluginEditor.gainControl")]
	void gainControl()
	{
		m_gainSlider.OpenPopup();
	}

	[Command("pluginEditor.showMenu")]
	void OnShowMenu()
	{
		m_btnClientMenu.OnTrackPopup();
	}

	[Command("pluginEditor.close")]
	public void Close3()
	{
		Close();
	}

	/// <summary>
	/// Marks the editor closed in UISettings unless the session closed it through Release. The base
	/// close runs first, then unsubscription and disposal, so OnWillDisappear can still save the
	/// placement while m_target is set.
	/// </summary>
	public override void OnClose()
	{
		if (!m_closing && m_target != null)
		{
			m_target.UISettings[m_wantListView ? "PluginEditor_List_IsOpen" : "PluginEditor_UI_IsOpen"] = false;
		}
		base.OnClose();
		doClosedMemoryOps();
		Dispose();
	}

	/// <summary>
	/// Shows the rename prompt in composited DPI mode. The name is written only when the dialog is
	/// confirmed and the text differs from the current program name.
	/// </summary>
	[Command("pluginEditor.renameProgram")]
	void OnRenameProgram()
	{
		using (GuiKit.DpiContext.SetWindowMode(GuiKit.DpiMode.Composited))
		{
			var dlg = new TextPromptDialog(Localizer.Localize("Rename Program"), m_target.GetPluginInstance().GetMetadataText(), (value) => { });
			if (dlg.DoModal() && dlg.GetEnteredText() != m_target.GetPluginInstance().GetMetadataText())
			{
				m_target.GetPluginInstance().SetPresetName(dlg.GetEnteredText());
			}
		}
	}

	[Command("pluginEditor.import")]
	void OnImport()
	{
		ImportPresetFile(m_target);
	}

	[Command("pluginEditor.exportBank")]
	void OnExportBank()
	{
		ExportBankFile(m_target);
	}

	[Command("pluginEditor.exportProgram")]
	void OnExport()
	{
		ExportProgramFile(m_target);
	}

	/// <summary>
	/// Asks for confirmation only while a morph set exists. Answering no leaves the mode unchanged;
	/// otherwise the host's morph mode is flipped.
	/// </summary>
	[Command("pluginEditor.morphMode")]
	public void ToggleMorphMode()
	{
		if (m_target.HasMorphSet() && !GuiKit.MessageBox.PromptYesNo("The existing plugin parameter values will be lost if you enable morph mode.\n\nDo you want to continue?"))
			return;

		m_target.SetMorphMode(!m_target.HasMorphSet());
	}

	/// <summary>
	/// Shows or hides the morph bar to match the host and resizes the window for it. In list mode
	/// the window height changes by the bar height, for example +28 when the bar appears; in UI
	/// mode the last plugin size is applied again.
	/// </summary>
	void OnMorphModeChanged()
	{
		using (GuiKit.DpiContext.ForWindow(this))
		{
			// Show/Hide morph ui
			bool changed = m_viewMorphBar.Gone == m_target.HasMorphSet();
			m_viewMorphBar.Gone = !m_target.HasMorphSet();
			if (m_wantListView)
			{
				if (changed)
					FrameNormalized = new GuiKit.Rectangle(FrameNormalized.Left, FrameNormalized.Top, FrameNormalized.Width, FrameNormalized.Height + m_viewMorphBar.Height * (m_viewMorphBar.Gone ? -1 : +1));

				// Reloaded so rows rebind and show or hide their morph buttons to match the new
				// mode.
				m_viewList.ReloadItems();
			}
			else if (m_ui_lastReportedSize.X != 0 && m_ui_lastReportedSize.Y != 0)
			{
				SetPluginContentSize(m_ui_lastReportedSize);
			}

			OnRandomizeChanged();
		}
	}

	/// <summary>
	/// Refreshes the morph range of one parameter's row, and only if that row is currently
	/// realized. Rows realized later pick it up in Bind.
	/// </summary>
	void OnMorphChanged(int i)
	{
		using (GuiKit.DpiContext.ForWindow(this))
		{
			if (m_wantListView)
			{
				var item = m_viewList.FindActiveItem<ParameterRow>(i);
				if (item != null)
					item.RefreshMorphState();
			}
		}
	}

	/// <summary>
	/// Syncs the slider and both end buttons to the host's morph position. At 0.5 neither end
	/// button is checked, and the list reloads if the previous position was exactly an end.
	/// </summary>
	void OnMorphPositionChanged()
	{
		using (GuiKit.DpiContext.ForWindow(this))
		{
			// Update state
			float val = m_target.GetMorphPosition();
			bool isSingle = val == 0 || val == 1;
			m_morphSlider.TrySetValue(val);
			m_morphSingleParameterA.StateChecked = val == 0;
			m_morphSingleParameterB.StateChecked = val == 1;

			// If changing from single param to multi-mode, reload the list
			if (m_viewList != null && isSingle != m_singleParameterMode)
			{
				m_singleParameterMode = isSingle;
				m_viewList.ReloadItems();
			}
		}
	}

	/// <summary>
	/// The morph mode menu item shows checked while a morph set exists and plain but enabled
	/// otherwise.
	/// </summary>
	[CommandState("pluginEditor.morphMode")]
	CommandState OnMorphModeState()
	{
		if (!m_target.HasMorphSet())
			return CommandState.Visible;
		return CommandState.Checked;
	}

	/// <summary>
	/// Called by the session to shut the window. m_closing keeps OnClose from setting the IsOpen
	/// setting to false.
	/// </summary>
	void NativeSession.IPlaybackHandle.Release()
	{
		using (GuiKit.DpiContext.ForWindow(this))
		{
			m_closing = true;
			Close();
		}
	}

	/// <summary>
	/// On this window Close2 only brings it to the front. ToggleEditor calls it on the other
	/// editor.
	/// </summary>
	void NativeSession.IPlaybackHandle.Close2()
	{
		using (GuiKit.DpiContext.ForWindow(this))
		{
			Activate();
		}
	}

	/// <summary>
	/// Saves the current placement so a later editor for the same host opens in the same place.
	/// </summary>
	void NativeSession.IPlaybackHandle.Pause()
	{
		using (GuiKit.DpiContext.ForWindow(this))
		{
			m_target.UISettings[GetUIPlacementSettingName()] = Placement;
		}
	}

	public void SetList(ListView list)
	{
	}

	/// <summary>
	/// One row per plugin parameter, as reported by GetLevelCount.
	/// </summary>
	public int GetItemCount()
	{
		return m_target.GetPluginInstance().GetLevelCount();
	}

	public bool IsHeaderItem(int i)
	{
		return false;
	}

	/// <summary>
	/// Reuses a recycled ParameterRow when the list offers one. Bind resets every field, so a
	/// reused row carries nothing over from its previous index.
	/// </summary>
	public View GetItemView(int item)
	{
		// Try to reuse
		var c = m_viewList.GetReusableView<ParameterRow>();

		// Create if needed
		if (c == null)
			c = new ParameterRow();

		// Set it up
		c.Bind(m_target, item);
		return c;
	}

	/// <summary>
	/// Matches the list's FixedItemHeight of 25.
	/// </summary>
	public double GetItemHeight(int item)
	{
		return 25;
	}

	public void OnItemClicked(int i, GuiKit.PointerKind kind)
	{
	}

	/// <summary>
	/// The session's program name, read here as a semicolon-separated list of bank extensions. Null
	/// becomes the empty string, so callers always get a string.
	/// </summary>
	static string getPluginExportExtensions(NativeSession m)
	{
		if (m.GetProgramName() != null)
			return m.GetProgramName();
		else
			return String.Empty;
	}

	/// <summary>
	/// Same as getPluginExportExtensions but for the creator name, which import and program export
	/// read as the list of native preset extensions.
	/// </summary>
	static string getNativePluginSaveFiles(NativeSession m)
	{
		if (m.GetCreatorName() != null)
			return m.GetCreatorName();
		else
			return String.Empty;
	}

	/// <summary>
	/// Turns a semicolon list into file-dialog patterns: "a;b" becomes "*.a; *.b". An empty input
	/// gives "*." because Split returns one empty element.
	/// </summary>
	public static string NormalizeExtensions(string a)
	{
		return String.Join("; ", a.Split(new char[] { ';' }).Select(val => "*." + val));
	}

	/// <summary>
	/// Replaces each character that Windows forbids in file names with an underscore. When
	/// AttributeHelper.GetFirst finds an entry in the semicolon list b, that entry is appended as
	/// the extension.
	/// </summary>
	public static string MakeSafeFileName(string a, string b)
	{
		a = a.Replace('/', '_');
		a = a.Replace('\\', '_');
		a = a.Replace(':', '_');
		a = a.Replace('?', '_');
		a = a.Replace('*', '_');
		a = a.Replace('<', '_');
		a = a.Replace('>', '_');
		a = a.Replace('"', '_');
		a = a.Replace('|', '_');
		var firstMatch = AttributeHelper.GetFirst<string>(b.Split(new char[] { ';' }));
		if (firstMatch != null)
			return String.Format("{0}.{1}", a, firstMatch);
		return a;
	}

	/// <summary>
	/// Asks for a preset file and applies it by extension: "prg" as a bank snapshot, the
	/// string-table extension as a program snapshot, any of the session's own extensions as a
	/// native file. Any exception, including Substring on a file without an extension, ends in an
	/// error box.
	/// </summary>
	public static void ImportPresetFile(PluginHost m)
	{
		try
		{
			NativeSession p = m.GetPluginInstance();
			string sExportFiles = getPluginExportExtensions(p);
			string sSaveFiles = getNativePluginSaveFiles(p);

			List<string> fileTypes = new List<string>();
			// The helpers return empty rather than null, so the combined filter and both per-kind
			// filters are all added. Entries alternate between a label and its pattern.
			if (sExportFiles != null && sSaveFiles != null)
			{
				fileTypes.Add(Localizer.Localize("Supported Presets"));
				fileTypes.Add(String.Format(StringTable2.Get(-1952141533), NormalizeExtensions(getPluginExportExtensions(p)), NormalizeExtensions(getNativePluginSaveFiles(p))));
			}
			if (sExportFiles != null)
			{
				fileTypes.Add(Localizer.Localize(StringTable2.Get(-1952141359)));
				fileTypes.Add(NormalizeExtensions(sExportFiles));
			}
			if (sSaveFiles != null)
			{
				fileTypes.Add(Localizer.Localize(StringTable2.Get(-1952141376)));
				fileTypes.Add(NormalizeExtensions(sSaveFiles));
			}

			GuiKit.FileDialog dlg = new GuiKit.FileDialog();
			dlg.LoadFileTypes = fileTypes.ToArray();
			dlg.Directory = HostController.GetInstance().GetCommandRouter().PresetsFolder;
			if (!dlg.PromptOpen())
				return;

			// Extension is lower-cased without its dot. A name with no extension gives an empty
			// string, and Substring(1) then throws into the catch below.
			string ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant().Substring(1);

			// Bank preset file
			if (ext == "prg")
			{
				// A file that loads as null is ignored without an error message.
				PluginHost.BankSnapshot bank = Serializer.Load<PluginHost.BankSnapshot>(dlg.FileName, SerializeOptions.None);
				if (bank == null)
					return;
				m.ApplyMorphSnapshot(bank);
			}
			// Program preset file
			else if (ext == StringTable2.Get(-1952141416))
			{
				PluginHost.ProgramMorphSnapshot preset = Serializer.Load<PluginHost.ProgramMorphSnapshot>(dlg.FileName, SerializeOptions.None);
				if (preset == null)
					return;
				m.ApplyProgramSnapshot(preset);
			}
			// Native plugin specific
			else if (p.GetCreatorName().Split(new char[] { ';' }).Concat(p.GetProgramName().Split(new char[] { ';' })).Select(x => x.ToLowerInvariant()).Contains(ext))
			{
				// Native files are loaded by the session itself, and RaiseState(true) follows so
				// that state changes are raised after the load.
				p.LoadFromPath(dlg.FileName);
				p.RaiseState(true);
			}
			else
			{
				// Unsupported file type
				GuiKit.MessageBox.Error(String.Format(Localizer.Localize(StringTable2.Get(-1952141439)), ext));
			}
		}
		catch (Exception x)
		{
			GuiKit.MessageBox.Error(x.Message);
		}
	}

	/// <summary>
	/// Saves the current program either in the serializer's preset format or in one of the
	/// session's native extensions. The default name is host_program.ext, using the last export
	/// extension, and the extension chosen is remembered only when the save succeeds.
	/// </summary>
	public void ExportProgramFile(PluginHost a)
	{
		// Export preset
		try
		{
			GuiKit.FileDialog dlg = new GuiKit.FileDialog();
			dlg.Directory = HostController.GetInstance().GetCommandRouter().PresetsFolder;

			List<string> fileTypes = new List<string>();
			fileTypes.Add(Localizer.Localize("Cantabile Preset"));
			fileTypes.Add(StringTable2.Get(-1952142267));
			// Adds one label/pattern pair per native extension listed in the creator name.
			if (a.GetPluginInstance().GetCreatorName() != null)
			{
				foreach (string s in a.GetPluginInstance().GetCreatorName().Split(new char[] { ';' }))
				{
					fileTypes.Add(String.Format(StringTable2.Get(-1952142228), s));
					fileTypes.Add(String.Format("*.{0}", s));
				}
			}

			dlg.LoadFileTypes = fileTypes.ToArray();
			// Both name parts go through SanitizeFileName. With presetFormat still empty the
			// proposed name ends in a dot.
			dlg.FileName = String.Format("{0}_{1}.{2}", FileSystemHelpers.SanitizeFileName(a.ReadName()), FileSystemHelpers.SanitizeFileName(a.GetPluginInstance().GetMetadataText()), presetFormat);
			if (!dlg.PromptSave())
				return;

			string ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant().Substring(1);

			// Export as Cantabile preset format?
			if (ext == StringTable2.Get(-1952141416))
			{
				// Takes a snapshot of the current program and writes it to the chosen path.
				PluginHost.ProgramMorphSnapshot program = a.CreateProgramSnapshot();
				Serializer.Save(dlg.FileName, program, SerializeOptions.None, null);
				presetFormat = ext;
			}
			else if (a.GetPluginInstance().GetCreatorName().Split(new char[] { ';' }).Select(x => x.ToLowerInvariant()).Contains(ext))
			{
				// Export as native preset
				a.GetPluginInstance().SetArtist(dlg.FileName);
				presetFormat = ext;
			}
			else
			{
				// Unknown/unsupported
				GuiKit.MessageBox.Error(String.Format(Localizer.Localize(StringTable2.Get(-1952141439)), ext));
			}
		}
		catch (Exception x)
		{
			GuiKit.MessageBox.Error(x.Message);
		}
	}

	/// <summary>
	/// Bank counterpart of ExportProgramFile: "prg" saves the host's morph snapshot, the session's
	/// bank extensions go to SetTitle, and presetBankformat remembers the extension that last
	/// worked.
	/// </summary>
	public void ExportBankFile(PluginHost a)
	{
		// Export bank
		try
		{
			GuiKit.FileDialog dlg = new GuiKit.FileDialog();
			dlg.Directory = HostController.GetInstance().GetCommandRouter().PresetsFolder;

			List<string> fileTypes = new List<string>();
			fileTypes.Add(Localizer.Localize("Cantabile Preset Bank"));
			fileTypes.Add(StringTable2.Get(-1952142119));
			if (a.GetPluginInstance().GetProgramName() != null)
			{
				foreach (string s in a.GetPluginInstance().GetProgramName().Split(new char[] { ';' }))
				{
					fileTypes.Add(String.Format(StringTable2.Get(-1952142137), s));
					fileTypes.Add(String.Format("*.{0}", s));
				}
			}

			dlg.LoadFileTypes = fileTypes.ToArray();
			dlg.FileName = String.Format("{0}.{1}", FileSystemHelpers.SanitizeFileName(a.ReadName()), presetBankformat);
			if (!dlg.PromptSave())
				return;

			string ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant().Substring(1);

			// Export as Cantabile preset format?
			if (ext == "prg")
			{
				// Save it
				PluginHost.BankSnapshot bank = a.CreateMorphSnapshot();
				Serializer.Save(dlg.FileName, bank, SerializeOptions.None, null);
				presetBankformat = ext;
			}
			else if (a.GetPluginInstance().GetProgramName().Split(new char[] { ';' }).Select(x => x.ToLowerInvariant()).Contains(ext))
			{
				// Export as native bank
				a.GetPluginInstance().SetTitle(dlg.FileName);
				presetBankformat = ext;
			}
			else
			{
				// Unknown/unsupported
				GuiKit.MessageBox.Error(String.Format(Localizer.Localize(StringTable2.Get(-1952141439)), ext));
			}
		}
		catch (Exception x)
		{
			GuiKit.MessageBox.Error(x.Message);
		}
	}

	/// <summary>
	/// Gives the native plugin UI the first look at each key. Key down is consumed when IsEnabledAt
	/// accepts the code and key up when IsVisibleAt does; otherwise the base handler runs. In list
	/// mode m_ui is null and keys pass straight through.
	/// </summary>
	protected override bool OnPreviewKeyEvent(GuiKit.Key key)
	{
		// Give the plugin a chance to handle it
		if (m_ui != null)
		{
			if (key.EventKind == GuiKit.KeyEventKind.KeyDown)
			{
				if (m_ui.IsEnabledAt(key.KeyCode))
					return true;
			}
			else if (key.EventKind == GuiKit.KeyEventKind.KeyUp)
			{
				if (m_ui.IsVisibleAt(key.KeyCode))
					return true;
			}
		}
		return base.OnPreviewKeyEvent(key);
	}

	/// <summary>
	/// Returning true passes the key on to command dispatch. Alt+F4, and any key while the plugin
	/// view holds focus, return false instead.
	/// </summary>
	protected override bool OnUnhandledPreviewKeyEvent(GuiKit.Key key)
	{
		// Don't allow command dispatching of alt+F4
		if (key.EventKind == GuiKit.KeyEventKind.KeyDown && key.KeyCode == VK_F4 && GuiKit.Keyboard.IsKeyPressed(VK_MENU))
			return false;

		// If client has focus, it's not an unhandled key
		if (m_hostView != null && m_hostView.DoesContentContainFocus)
			return false;

		return true;
	}

	/// <summary>
	/// Vertical wheel movement is forwarded to the plugin UI through SetScale. The base handler
	/// still runs, so the event is not consumed here.
	/// </summary>
	protected override bool OnPreviewMouseWheel(GuiKit.Vector scrollAmount)
	{
		if (m_ui != null && scrollAmount.Y != 0)
		{
			m_ui.SetScale((float)scrollAmount.Y);
		}
		return base.OnPreviewMouseWheel(scrollAmount);
	}

	/// <summary>
	/// The plugin UI is started when the window activates and stopped in OnDeactivate. Both are
	/// skipped once ReleaseUI has cleared m_ui.
	/// </summary>
	protected override void OnActivate()
	{
		if (m_ui != null)
		{
			m_ui.Start();
		}
		base.OnActivate();
	}

	protected override void OnDeactivate()
	{
		if (m_ui != null)
		{
			m_ui.Stop();
		}
		base.OnDeactivate();
	}

	/// <summary>
	/// Opens the binding-learn dialog for this host. It does nothing when the plugin has no
	/// parameters. The session passed in is m_timerActivity, listing recently changed parameters
	/// first, and the window is held weakly.
	/// </summary>
	[Command("insert.createPluginParameterBinding")]
	void OnCreatePluginParameterBinding()
	{
		if (m_target.GetPluginInstance().GetLevelCount() == 0)
			return;

		var context = new ViewContext();
		context.Items = new List<RackDocument>()
		{
			m_target.GetHost() as RackDocument
		};
		context.Session = m_timerActivity;
		context.Document = m_target;
		context.WindowRef = new WeakReference<GuiKit.Window>(this);

		LearnBindingDialog.Open(context);
	}

	/// <summary>
	/// Errors from restoring the host's program data are shown in a message box rather than thrown.
	/// </summary>
	[Command("edit.undo")]
	void OnUndo()
	{
		try
		{
			m_target.RestoreProgramData();
		}
		catch (Exception x)
		{
			GuiKit.MessageBox.Error(x.Message);
		}
	}

	/// <summary>
	/// Puts three formats on the clipboard: the serialized program snapshot under a private format,
	/// the text as ASCII bytes under "Text", and the same text as standard text. Each parameter
	/// becomes one 1-based line, and non-ASCII characters become '?' in the byte copy.
	/// </summary>
	[Command("edit.copy")]
	void OnCopy()
	{
		try
		{
			var b = new GuiKit.DataTransfer.DataBundle();
			b.Add(StringTable2.Get(-1952142100), Serializer.SaveToString(m_target.CreateProgramSnapshot(), SerializeOptions.None));

			StringBuilder text = new StringBuilder();
			int count = m_target.GetPluginInstance().GetLevelCount();
			for (int i = 0; i < count; i++)
			{
				text.AppendLine(String.Format("Parameter {0}: {1}\tValue: {2}\tDisplay: {3}\tLabel: {4}", i + 1, m_target.GetPluginInstance().GetLabelOrNull(i), m_target.GetPluginInstance().GetLevel(i), m_target.GetPluginInstance().GetLongName(i), m_target.GetPluginInstance().GetShortName(i)));
			}
			b.Add("Text", System.Text.Encoding.ASCII.GetBytes(text.ToString() + "\r\n"));
			b.Add(GuiKit.DataTransfer.DataBundle.Format.Text, text.ToString());

			b.SetClipboard();
		}
		catch (Exception x)
		{
			GuiKit.MessageBox.Error(x.Message);
		}
	}

	/// <summary>
	/// Applies a program snapshot only when the private format is on the clipboard. A snapshot that
	/// deserializes to null is ignored, and exceptions are shown in a message box.
	/// </summary>
	[Command("edit.paste")]
	void OnPaste()
	{
		try
		{
			var b = GuiKit.DataTransfer.DataBundle.FromClipboard();
			if (!b.QueryFormat(StringTable2.Get(-1952142100)))
				return;
			var program = Serializer.LoadFromString<PluginHost.ProgramMorphSnapshot>(b.GetData<string>(StringTable2.Get(-1952142100)), SerializeOptions.None);
			if (program == null)
				return;
			m_target.ApplyProgramSnapshot(program);
		}
		catch (Exception x)
		{
			GuiKit.MessageBox.Error(x.Message);
		}
	}

	/// <summary>
	/// Enabled only while the clipboard holds the private program format. The clipboard is read
	/// again each time the state is queried.
	/// </summary>
	[CommandState("edit.paste")]
	CommandState OnPasteState()
	{
		var b = GuiKit.DataTransfer.DataBundle.FromClipboard();
		if (b.QueryFormat(StringTable2.Get(-1952142100)))
			return CommandState.Visible;
		return CommandState.Disabled;
	}

	/// <summary>
	/// Parameter tracking only affects the list, so the command is disabled in native-UI mode and
	/// shows a check mark while tracking is on.
	/// </summary>
	[CommandState("view.trackParameterChanges")]
	CommandState OnTrackChangesState()
	{
		if (m_wantListView)
		{
			return m_target.TrackParameterChanges ? CommandState.Checked : CommandState.Visible;
		}
		return CommandState.Disabled;
	}

	[Command("view.trackParameterChanges")]
	void OnTrackChanges()
	{
		m_target.TrackParameterChanges = !m_target.TrackParameterChanges;
	}

	/// <summary>
	/// Plugin-initiated resize. Everything happens in SetPluginContentSize, which stores the size
	/// and re-centres the view.
	/// </summary>
	void OnEditorNeedsResize(NativeBridge.FloatPoint size)
	{
		SetPluginContentSize(size);
	}

	/// <summary>
	/// The new view size is converted back to a FloatPoint, so it also becomes
	/// m_ui_lastReportedSize once the posted call runs.
	/// </summary>
	void OnClientResize(GuiKit.Size size)
	{
		// At least on Windows, having all this happen inside the
		// bounds change notification causes crashes...
		GuiKit.PostedCallback.Invoke(() => SetPluginContentSize(new NativeBridge.FloatPoint((float)size.Width, (float)size.Height)));
	}

	void TimerProc(GuiKit.Timer timer)
	{
		// Give the plugin a chance to process timer ticks...we're doing this 
		// here rather than on a thread because this might help plugin UIs
		// (eg: JUCE based) that do weird thread affinity things.
		if (m_ui != null)
		{
			// Once ReleaseUI has cleared m_ui, any remaining ticks do nothing until the timer is
			// disposed.
			m_ui.Refresh();
		}
	}

	/// <summary>
	/// Moves the slider to A and calls ValueChanged directly, so the host is updated through
	/// OnMorphSliderChanged the same way as a drag.
	/// </summary>
	void OnMorphClick()
	{
		m_morphSlider.TrySetValue(0);
		m_morphSlider.ValueChanged(0);
	}

	void OnMorphSliderChanged(double value)
	{
		// Reads the slider's current value rather than the argument, so OnMorphClick and
		// OnMorphClick2 only have to move the slider before calling it.
		m_target.SetMorphPosition((float)m_morphSlider.GetValue());
	}

	void OnMorphClick2()
	{
		m_morphSlider.TrySetValue(1);
		m_morphSlider.ValueChanged(1);
	}

	/// <summary>
	/// The toolbar button shares the randomize command's path.
	/// </summary>
	void OnRandomizeClick()
	{
		OnRandomize();
	}

	void OnConstrainClick()
	{
		// Flips the host's constrain flag. The button's checked state is updated back through
		// OnRandomizeChanged.
		m_target.SetConstrainRandomization(!m_target.GetConstrainRandomization());
	}

	void OnRandomizeAmountChanged(double value)
	{
		m_target.SetRandomizeAmount((float)value);
	}

	/// <summary>
	/// Posted from OnParameterChanged. The flag is cleared first so changes arriving later post a
	/// new callback. Every queued row is scrolled into view before any is refreshed, so rows
	/// realized by scrolling exist for the second pass, and the queue is emptied at the end.
	/// </summary>
	void OnParametersChangedCallback()
	{
		m_updateChangedParamsPosted = false;

		foreach (int i in m_changedParams)
		{
			m_viewList.EnsureItemVisible(i, 0);
		}
		foreach (int i in m_changedParams)
		{
			var item = m_viewList.FindActiveItem<ParameterRow>(i);
			if (item != null)
				item.Refresh();
		}
		m_changedParams.Clear();
	}

	/// <summary>
	/// Drops activity entries older than 5000 ms and publishes the rest newest first. At time 20000
	/// with {2:14000, 7:19000, 9:16000}, parameter 2 is dropped and the indices become [1007,
	/// 1009].
	/// </summary>
	void OnUpdateListCallback()
	{
		uint currTime = AudioEngine.SystemTimeMS();

		m_updateActiveParamsPosted = false;
		if (m_programActivity != null)
		{
			// Forget parameters that haven't changed for a while
			m_programActivity.Where(a => currTime - a.Value > 5000).Select(a => a.Key).ToList().ForEach(DeleteItemFromProgramActivity);

			if (m_timerActivity != null)
				m_timerActivity.SetIndices(m_programActivity.OrderBy(a => currTime - a.Value).Select(a => a.Key + 1000).ToArray());
			else
				DebugLog.Info("Timer not found");
		}
		else
			DebugLog.Info("Timer activity not found");
	}

	/// <summary>
	/// Removes one parameter from the activity map. It is used by the expiry pass in
	/// OnUpdateListCallback.
	/// </summary>
	void DeleteItemFromProgramActivity(int par)
	{
		m_programActivity.Remove(par);
	}

	/// <summary>
	/// Popup entry text in the same number:name format as the program button, using the session's
	/// label for index i.
	/// </summary>
	string chooseListOfPrograms(int i)
	{
		return String.Format("{0}:{1}", i + ProgramNumberConverter.ProgramNumberOffset, m_target.GetPluginInstance().GetLabel(i));
	}

	/// <summary>
	/// Selecting a popup entry moves the session to that program index under this window's DPI
	/// context.
	/// </summary>
	void chooseProgram(int i)
	{
		using (GuiKit.DpiContext.ForWindow(this))
		{
			m_target.GetPluginInstance().SeekTo(i);
		}
	}

	/// <summary>
	/// A plain content view that forwards its bounds changes to a delegate. The native-UI editor
	/// uses it to lay out its toolbars by hand.
	/// </summary>
	sealed class EditorContentView : View
	{
		public Action BoundsChangedHandler;

		protected override void OnBoundsChanged()
		{
			base.OnBoundsChanged();
			if (BoundsChangedHandler != null)
				BoundsChangedHandler();
		}
	}

	/// <summary>
	/// One list row: activity indicator, 1-based number, name, morph toggle, value slider and value
	/// text. Rows are recycled by the list, so all per-parameter state is set in Bind.
	/// </summary>
	sealed class ParameterRow : LinearLayout
	{
		/// <summary>
		/// Set by every SetDisplayedValue and cleared by ConsumeChanged. The activity icon polls it
		/// and holds its active look for 0.5 seconds.
		/// </summary>
		bool m_changed;
		PluginHost m_target;
		NativeSession m_session;
		int m_index;
		Button m_btnMorph;
		Label m_labelNumber;
		Label m_labelName;
		ValueSlider m_slider;
		Label m_labelValue;

		public ParameterRow() : base(GuiKit.Orientation.Horizontal)
		{
			Spacing = 5;
			Gravity = GuiKit.Gravity.CenterY;

			// The icon asks ConsumeChanged whether it should be active, so each value update
			// lights it once.
			var activity = new AnimatedIconView();
			activity.SetIsActive(ConsumeChanged);
			activity.SetHoldDuration(0.5);

			m_labelNumber = new Label(StringTable2.Get(-1952144387))
			{
				MeasurementText = StringTable2.Get(-1952144387),
				Width = -2,
				Gravity = GuiKit.Gravity.CenterY | GuiKit.Gravity.Right
			};
			m_labelNumber.TextColor = new GuiKit.SelectColor(GuiTheme.SuccessColor, null, GuiTheme.SuccessColor, null, null);
			m_labelNumber.Multiline = false;

			m_labelName = new Label(Localizer.Localize(StringTable2.Get(-1952144394)))
			{
				// Name and slider share the spare width equally through Weight 2, while the name
				// keeps at least 120.
				MinWidth = 120,
				Weight = 2,
				Width = -1,
				Gravity = GuiKit.Gravity.CenterY | GuiKit.Gravity.Left
			};
			m_labelName.TextColor = new GuiKit.SelectColor(GuiTheme.SuccessColor, null, GuiTheme.SuccessColor, null, null);
			m_labelName.Multiline = false;

			m_btnMorph = new Button(String.Empty)
			{
				Width = 24,
				Height = -1,
				Image = new GuiKit.SelectDrawable(
					new GuiKit.ImageDrawable(StringTable2.Get(-1952079971), GuiKit.Gravity.CenterX | GuiKit.Gravity.CenterY),
					null,
					null,
					new GuiKit.ImageDrawable(StringTable2.Get(-1952079940), GuiKit.Gravity.CenterX | GuiKit.Gravity.CenterY),
					null, null, null, null, null),
				TakesFocus = false,
				Click = OnMorphToggleClick
			};

			m_slider = new ValueSlider()
			{
				MarginTop = 5,
				Width = -1,
				Weight = 2,
				MaxWidth = 180
			};
			// Keys do not open the value popup, and the slider draws no thumb and no value tip.
			// Only the bar is shown.
			m_slider.SetPopupOnKey(false);
			m_slider.SetThumbShown(false);
			m_slider.SetValueTipEnabled(false);
			m_slider.ValueChanged = OnSliderChanged;

			m_labelValue = new Label(Localizer.Localize(StringTable2.Get(-1952144413)))
			{
				Width = -1,
				MaxWidth = 120,
				Gravity = GuiKit.Gravity.CenterY | GuiKit.Gravity.Left
			};
			m_labelValue.TextColor = new GuiKit.SelectColor(GuiTheme.SuccessColor, null, GuiTheme.SuccessColor, null, null);
			m_labelValue.Multiline = false;

			InitSubViews = new View[]
			{
				activity,
				m_labelNumber,
				m_labelName,
				m_btnMorph,
				m_slider,
				m_labelValue
			};
		}

		/// <summary>
		/// Attaches the row to one parameter and refreshes everything it shows. m_changed is reset
		/// after Refresh, so binding or recycling a row does not light the activity icon.
		/// </summary>
		public void Bind(PluginHost target, int index)
		{
			m_target = target;
			m_session = target.GetPluginInstance();
			m_index = index;
			m_btnMorph.Gone = !m_target.HasMorphSet();
			// The slider is disabled for parameters whose HasFlag is false. OnMorphToggleClick
			// refuses them too.
			m_slider.StateDisabled = !m_session.HasFlag(m_index);
			// Shown 1-based, so index 0 displays "1".
			m_labelNumber.Text = (index + 1).ToString();
			m_labelName.Text = m_session.GetLabelOrNull(index);
			Refresh();
			RefreshMorphState();
			m_changed = false;
		}

		bool ConsumeChanged()
		{
			bool changed = m_changed;
			m_changed = false;
			return changed;
		}

		/// <summary>
		/// Reloads the current level from the session. It is called from Bind and from
		/// OnParametersChangedCallback.
		/// </summary>
		public void Refresh()
		{
			SetDisplayedValue(m_session.GetLevel(m_index));
		}

		/// <summary>
		/// Updates the slider and value text and marks the row changed for the activity icon. The
		/// value text is built from the session's long and short names for this index.
		/// </summary>
		public void SetDisplayedValue(float value)
		{
			m_changed = true;
			m_slider.TrySetValue(value);
			m_labelValue.Text = String.Format(StringTable2.Get(-1952068751), m_session.GetLongName(m_index), m_session.GetShortName(m_index));
		}

		/// <summary>
		/// Draws the morph range for this parameter. Without a morph entry no range is shown. With
		/// one, the range is shown in Selected mode when the position is exactly 0 or 1 and in
		/// Range mode otherwise, and the morph button is checked when an entry exists.
		/// </summary>
		public void RefreshMorphState()
		{
			PluginHost.MorphParameter morph = m_target.GetMorphParameter(m_index);
			if (morph == null)
			{
				m_slider.SetRangeMode(ValueSlider.RangeDisplayMode.None);
			}
			else
			{
				m_slider.SetRangeStart(morph.StartValue);
				m_slider.SetRangeEnd(morph.EndValue);
				bool isSingle = m_target.GetMorphPosition() == 0 || m_target.GetMorphPosition() == 1;
				m_slider.SetRangeMode(isSingle ? ValueSlider.RangeDisplayMode.Selected : ValueSlider.RangeDisplayMode.Range);
			}
			m_btnMorph.StateChecked = morph != null;
		}

		/// <summary>
		/// The right-click menu appears only while morphing is on, at the click point or at the row
		/// centre when none is given.
		/// </summary>
		public override void OnContextMenu(GuiKit.PointerKind kind, View view, GuiKit.Vector? position)
		{
			if (m_target.HasMorphSet())
			{
				var menu = new Menu(null)
				{
					InitItems = new MenuBase[]
					{
						new MenuItem(Localizer.Localize(StringTable2.Get(-1952144499)), "pluginEditor.enableAllMorphParameters"),
						new MenuItem(Localizer.Localize(StringTable2.Get(-1952145325)), StringTable2.Get(-1952145284)),
						new MenuItem(Localizer.Localize(StringTable2.Get(-1952145389)), StringTable2.Get(-1952145353))
					}
				};
				TrackPopupMenu(menu, position ?? Bounds.Center, kind);
			}
		}

		/// <summary>
		/// Toggles morphing for this parameter. Parameters failing HasFlag get an information box
		/// and no change; otherwise the button flips and the new state is sent to the host.
		/// </summary>
		void OnMorphToggleClick()
		{
			if (!m_session.HasFlag(m_index))
			{
				GuiKit.MessageBox.Information(StringTable2.Get(-1952145214));
				return;
			}
			m_btnMorph.StateChecked = !m_btnMorph.StateChecked;
			m_target.SetMorphParameter(m_index, m_btnMorph.StateChecked);
		}

		/// <summary>
		/// Each slider change is written straight to the session for this row's index, with true as
		/// the third argument.
		/// </summary>
		void OnSliderChanged(double value)
		{
			m_session.SetLevel(m_index, (float)value, true);
		}
	}

	/// <summary>
	/// Morph end button that knows its position, 0 for A or 1 for B, and offers a context menu of
	/// load commands for that end.
	/// </summary>
	sealed class MorphEndButton : Button
	{
		float m_position;

		public MorphEndButton(float position) : base(String.Empty)
		{
			m_position = position;
		}

		public override void OnContextMenu(GuiKit.PointerKind kind, View view, GuiKit.Vector? position)
		{
			// Label of the opposite end, used in the last two menu items' text.
			string otherEnd = m_position == 0 ? StringTable2.Get(-1952144619) : StringTable2.Get(-1952133588);
			var menu = new Menu(null)
			{
				InitItems = new MenuBase[]
				{
					new MenuItem(Localizer.Localize(StringTable2.Get(-1952144894)), m_position == 0 ? "pluginEditor.loadAFromParameters" : StringTable2.Get(-1952144676)),
					new MenuItem(Localizer.Localize(StringTable2.Get(-1952144750)), m_position == 0 ? "pluginEditor.loadAFromProgram" : StringTable2.Get(-1952144714)),
					new MenuSeparator(),
					new MenuItem(String.Format(Localizer.Localize(StringTable2.Get(-1952144530)), otherEnd), StringTable2.Get(-1952144627)),
					new MenuItem(String.Format(Localizer.Localize(StringTable2.Get(-1952144589)), otherEnd), StringTable2.Get(-1952144418))
				}
			};
			// Opens at the click point, or at the button centre when the menu is raised without
			// one.
			TrackPopupMenu(menu, position ?? Bounds.Center, kind);
		}
	}
}
