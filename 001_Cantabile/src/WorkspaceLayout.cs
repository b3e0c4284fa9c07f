/*
 * Builds a vertical stack of panels and routes focus, key and command handling across them. The
 * constructor creates every panel once and keeps each in a field. It removes the timeline and
 * custom buttons when the edition lacks their feature flags. FindFocusedPanel maps a focused view
 * to one of five closable panels; closing, the close command state and key handling all use it.
 * The rack split view and the item browser share one area and swap visibility through
 * SetSidebarOpen, and FocusDefaultPanel picks between them.
 */
using GuiKit;
using GuiKit.Composited;
using GuiKit.Drawing;
using GuiKit.Util;
using GuiKit.Widget;

internal sealed class WorkspaceLayout : LinearLayout, IProvideCommandTarget
{
    private CommandDispatcher commandDispatcher;
    private TransportBar2 transportBar;
    private PromoBanner promoBanner;
    private MetronomeToolbar metronomeToolbar;
    private ProgramListView programList;
    private TimelineView2 timeline;
    private OnscreenKeyboardView onscreenKeyboard;
    private CustomButtonsPanel customButtons;
    private RackSplitView rackSplitView;
    private SidePanelView sidePanel;
    private ItemBrowserPanel itemBrowser;

    public WorkspaceLayout() : base(Orientation.Vertical)
    {
        // The dispatcher wraps this layout, and GetCommandTarget returns it for every command
        // name.
        commandDispatcher = new CommandDispatcher(this);
        base.AutomationId = StringTable2.cca(-1952133092);
        base.Background = GuiTheme.FocusBorderColor;
        base.Spacing = 1;
        View[] rootViews = new View[5];
        rootViews[0] = (this.transportBar = new TransportBar2());
        rootViews[1] = (this.promoBanner = new PromoBanner());
        rootViews[2] = (this.metronomeToolbar = new MetronomeToolbar());
        rootViews[3] = (this.programList = new ProgramListView());
        // In child order, this splitter holds the side-panel splitter, the timeline, the onscreen
        // keyboard and the custom buttons. Both splitters may hide their resizable view.
        Splitter splitter = new Splitter(Orientation.Vertical);
        splitter.Background = GuiTheme.FocusBorderColor;
        splitter.CanHideResizableView = true;
        View[] splitterViews = new View[4];
        Splitter splitter2 = new Splitter(Orientation.Horizontal);
        splitter2.Background = GuiTheme.FocusBorderColor;
        splitter2.CanHideResizableView = true;
        View[] sideViews = new View[2];
        sideViews[0] = (this.sidePanel = new SidePanelView());
        LinearLayout rackArea = new LinearLayout(Orientation.Horizontal);
        View[] rackViews = new View[2];
        // Only the rack split view starts visible, and SetSidebarOpen keeps these two opposite.
        rackViews[0] = (this.rackSplitView = new RackSplitView() { Gone = false });
        rackViews[1] = (this.itemBrowser = new ItemBrowserPanel() { Gone = true });
        rackArea.InitSubViews = rackViews;
        sideViews[1] = rackArea;
        splitter2.InitSubViews = sideViews;
        splitterViews[0] = splitter2;
        splitterViews[1] = (this.timeline = new TimelineView2());
        splitterViews[2] = (this.onscreenKeyboard = new OnscreenKeyboardView());
        splitterViews[3] = (this.customButtons = new CustomButtonsPanel());
        splitter.InitSubViews = splitterViews;
        rootViews[4] = splitter;
        base.InitSubViews = rootViews;
        // Removal happens after the tree is built, so the fields still refer to these panels when
        // they are not in the layout.
        if (!AppInfo.HasEdition(FeatureFlag.Timeline))
        {
            this.timeline.RemoveFromSuperview();
        }
        if (!AppInfo.HasEdition(FeatureFlag.CustomButtons))
        {
            this.customButtons.RemoveFromSuperview();
        }
    }

    ICommandTarget IProvideCommandTarget.GetCommandTarget(string a)
    {
        return this.commandDispatcher;
    }

    /// <summary>
    /// These accessors hand out the constructor's panel instances. The timeline and custom buttons
    /// are returned even when they were removed for the edition.
    /// </summary>
    public SidePanelView GetInspectorPanel()
    {
        return this.sidePanel;
    }

    public TransportBar2 GetTrackList()
    {
        return this.transportBar;
    }

    public MetronomeToolbar GetRoutingPanel()
    {
        return this.metronomeToolbar;
    }

    public OnscreenKeyboardView GetBrowserPanel()
    {
        return this.onscreenKeyboard;
    }

    public TimelineView2 GetLevelsPanel()
    {
        return this.timeline;
    }

    public CustomButtonsPanel GetMeterPanel()
    {
        return this.customButtons;
    }

    public ProgramListView GetEffectsPanel()
    {
        return this.programList;
    }

    public RackSplitView GetSidebarPanel()
    {
        return this.rackSplitView;
    }

    public ItemBrowserPanel GetSidebarToggleView()
    {
        return this.itemBrowser;
    }

    /// <summary>
    /// Checks five panels in a fixed order and returns the first that is the view or contains it.
    /// The transport bar, promo banner, rack split view, item browser and custom buttons are never
    /// returned, so views inside them yield null.
    /// </summary>
    public View FindFocusedPanel(View view)
    {
        if (view == null)
        {
            return null;
        }
        if (view == this.onscreenKeyboard || this.onscreenKeyboard.IsSuperviewOf(view))
        {
            return this.onscreenKeyboard;
        }
        if (view == this.metronomeToolbar || this.metronomeToolbar.IsSuperviewOf(view))
        {
            return this.metronomeToolbar;
        }
        if (view == this.sidePanel || this.sidePanel.IsSuperviewOf(view))
        {
            return this.sidePanel;
        }
        if (view == this.timeline || this.timeline.IsSuperviewOf(view))
        {
            return this.timeline;
        }
        if (view == this.programList || this.programList.IsSuperviewOf(view))
        {
            return this.programList;
        }
        return null;
    }

    public void FocusDefaultPanel()
    {
        // Prefers the item browser when it is visible, otherwise focuses the rack split view.
        if (this.itemBrowser.Visible)
        {
            this.itemBrowser.TakeFocus();
            return;
        }
        this.rackSplitView.TakeFocus();
    }

    internal void CloseFocusedPanel()
    {
        View view = this.FindFocusedPanel(base.FocusedView);
        if (view != null)
        {
            // Focus moves to the default panel before the panel is hidden, so focus does not stay
            // inside the view that becomes gone.
            this.FocusDefaultPanel();
            view.Gone = true;
        }
    }

    internal CommandState GetCloseCommandState()
    {
        if (this.FindFocusedPanel(base.FocusedView) == null)
        {
            // The command is hidden rather than disabled when focus is outside the five closable
            // panels.
            return CommandState.Hidden;
        }
        return CommandState.Normal;
    }

    protected override bool OnPreviewKeyEvent(View a, GuiKit.Key b)
    {
        // Handles key code 27 on key-down only. With any of keys 16, 17 or 18 held, the event is
        // left unhandled here.
        if (b.EventKind == KeyEventKind.Down && b.KeyCode == 27)
        {
            if (Keyboard.IsKeyPressed(16) || Keyboard.IsKeyPressed(17) || Keyboard.IsKeyPressed(18))
            {
                return false;
            }
            // Inside a closable panel, the only special case is the onscreen keyboard with key
            // ranges visible, where the key hides them. Every other panel falls through to
            // refocusing the default panel.
            View view = this.FindFocusedPanel(a);
            if (view != null)
            {
                if (view == this.GetBrowserPanel() && this.GetBrowserPanel().AreKeyRangesVisible())
                {
                    this.GetBrowserPanel().SetKeyRangesVisible(false);
                    return true;
                }
            }
            else
            {
                // Outside those panels, the key closes the sidebar first, then tries navigating
                // back in the rack split view, then closes the shell when EscapeKeyExits is set.
                // Otherwise it refocuses the default panel. Each path reports the key as handled.
                if (this.IsSidebarOpen())
                {
                    this.SetSidebarOpen(false);
                    return true;
                }
                if (this.rackSplitView.NavigateBack())
                {
                    return true;
                }
                if (AppHost.Shell.EscapeKeyExits)
                {
                    AppHost.Shell.Close();
                    return true;
                }
            }
            this.FocusDefaultPanel();
            return true;
        }
        return base.OnPreviewKeyEvent(a, b);
    }

    public override void OnChildFocus(View a)
    {
        base.OnChildFocus(a);
        // Walks up from the newly focused view and stops at the first IBindingHost. A host that
        // keeps its binding object leaves the active object unchanged. Reaching this layout with
        // no host clears the active object. For a slider inside a BindingView, the walk reaches
        // the row, and its block becomes active.
        while (a != null && a != this)
        {
            IBindingHost host = a as IBindingHost;
            if (host != null)
            {
                if (host.KeepsBindingObject())
                {
                    return;
                }
                AppHost.Shell.SetActiveObject(host.GetBindingObject());
                return;
            }
            else
            {
                a = a.Superview;
            }
        }
        AppHost.Shell.SetActiveObject(null);
    }

    public override void OnContextMenu(PointerKind a, View b, Vector? o)
    {
        PluginsMenuItem.ShowMenu(this, a, b, o);
    }

    [CommandState("insert.createBinding")]
    private CommandState GetCreateBindingState()
    {
        return PluginsMenuItem.GetMenuState(this);
    }

    [Command("insert.createBinding")]
    public void CreateBinding()
    {
        PluginsMenuItem.ShowPluginsForView(this);
    }

    [Command("view.masterGainLevels")]
    private void FocusMasterGainLevels()
    {
        this.transportBar.TakeFocus();
    }

    public bool IsSidebarOpen()
    {
        return !this.itemBrowser.Gone;
    }

    public void SetSidebarOpen(bool open)
    {
        // Does nothing when the sidebar is already in the requested state. Otherwise it swaps the
        // item browser and the rack split view and calls FocusDefaultPanel.
        if (this.IsSidebarOpen() != open)
        {
            this.itemBrowser.Gone = !open;
            this.rackSplitView.Gone = open;
            this.FocusDefaultPanel();
        }
    }
}
