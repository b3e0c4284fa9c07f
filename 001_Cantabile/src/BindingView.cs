/*
 * Shows one output-ports block as a list row with an expand toggle, a menu button, a detail
 * button, a gain slider, a level meter with an activity icon, and a notes button. The row starts
 * unbound. Bind stores the block, registers Refresh as its change handler and points the meter and
 * the ports command handler at it. Refresh then copies the block's color, expansion, gain and
 * notes into the widgets. Edits flow the other way: the slider, the notes dialog and the expand
 * toggle write to the block or its tree. OnViewRetired undoes each hookup and clears the block, so
 * every member that reads the block needs Bind to have run first.
 */
using Cantabile;
using Cantabile.Core.ViewModels;
using Cantabile.Host.Dialogs;
using Cantabile.Host.ViewModels;
using Cantabile.Util;
using GuiKit;
using GuiKit.Composited;
using GuiKit.Drawing;
using GuiKit.Util;
using GuiKit.Widget;
using System;

public sealed class BindingView : NavigableListRow, IBindingHost, IProvideCommandTarget, IRetirableView
{
    private OutputPortsBlock block;
    private ImageToggleButton expandButton;
    private MenuButton menuButton;
    private MenuButton detailButton;

    private ValueSlider gainSlider;

    private LevelMeter levelMeter;

    private MenuButton noteButton;

    /// <summary>
    /// Created once per row. Bind gives it the block's host as a Rack, OnViewRetired clears it, and
    /// GetCommandTarget hands out its target.
    /// </summary>
    private PortsCommandHandler portsHandler = new PortsCommandHandler();

    public BindingView() : base(ViewKind.Default)
    {
        RootLayout layout = new RootLayout();

        // Six root children in child order: the expand row, the menu button, the detail button,
        // the gain row, the meter row and the notes button.
        View[] rootViews = new View[6];
        rootViews[0] = new LinearLayout(Orientation.Horizontal)
        {
            Gravity = Gravity.Top,

            InitSubViews = new View[]
            {
                (this.expandButton = new ImageToggleButton(Localizer.Localize(StringTable2.cca(-1952087008)), StringTable2.cca(-1952086825))
                {
                    MarginLeft = 5,

                    TakesFocus = false,

                    Visible = false,

                    Click = new Action(this.ToggleExpanded),

                    TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952086803)), Localizer.Localize(StringTable2.cca(-1952118412)))

                }),

                new IconSpacerView(true)
            }
        };
        // The menu comes from BuildMenu through a Func, so it reads the bound block when invoked
        // rather than at construction.
        rootViews[1] = (this.menuButton = new MenuButton(string.Empty)
        {
            ID = 6,

            MenuProvider = new Func<Menu>(this.BuildMenu)
        });
        rootViews[2] = (this.detailButton = new MenuButton(string.Empty)
        {
            ID = 7
        });
        LinearLayout gainRow = new LinearLayout(Orientation.Horizontal)
        {
            Gravity = Gravity.Top,

            Spacing = 3,

            MarginLeft = 27
        };
        this.gainSlider = new ValueSlider();
        this.gainSlider.SetLabel(Localizer.Localize(StringTable2.cca(-1952059857)));
        this.gainSlider.ID = 9;
        this.gainSlider.ValueChanged = new Action<double>(this.OnGainChanged);
        this.gainSlider.TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952059857)), Localizer.Localize(StringTable2.cca(-1952145533)));
        gainRow.InitSubViews = new View[]
        {
            this.gainSlider
        };
        rootViews[3] = gainRow;
        LinearLayout meterRow = new LinearLayout(Orientation.Horizontal);
        meterRow.Gravity = Gravity.Top;
        View[] meterViews = new View[2];
        meterViews[0] = (this.levelMeter = new LevelMeter
        {
            MarginRight = 2,
            MarginLeft = 2,
            Width = 100,
            Weight = 1,
            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952115346)), Localizer.Localize(StringTable2.cca(-1952146305)))
        });
        // The method group binds to the audio core instance fetched while this row is constructed,
        // so the icon keeps reading that object's output peaks.
        meterViews[1] = new AnimatedIconView
        {
            Width = -2,
            Height = -2,
            StateProvider = new Func<ActivityState>(HostController.GetInstance().GetAudioEngine().GetAudioCore().GetOutputPeaks),
            TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.cca(-1952131319)), Localizer.Localize(StringTable2.cca(-1952146416)))
        };
        meterRow.InitSubViews = meterViews;
        rootViews[4] = meterRow;
        rootViews[5] = (this.noteButton = new MenuButton(string.Empty)
        {
            ID = 13,
            Click = delegate
            {
                // Opens a modal editor prefilled with the block's notes. The block changes only
                // when DoModal returns true, so cancelling leaves the notes as they were.
                TextInputDialog dialog = new TextInputDialog(this.block.GetUserNotes());
                if (dialog.DoModal())
                {
                    this.block.SetUserNotes(dialog.GetText());
                }
            },
            TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952088004)), Localizer.Localize(StringTable2.cca(-1952086736)))
        });
        layout.InitSubViews = rootViews;
        this.ContentView = layout;
        this.gainSlider.SetKind(SliderMode.Gain);
        base.SubViews.Add(this.ContentView);
    }

    private void Refresh()
    {
        this.SetAccentColor(this.block.Color);
        this.expandButton.StateChecked = this.block.IsExpanded();
        this.menuButton.Text = Localizer.Localize(StringTable2.cca(-1952146232));
        this.gainSlider.TrySetValue(this.block.GetOutputGain());
        // Empty or null notes fall back to a fixed table string rather than the notes themselves.
        this.noteButton.Text = (string.IsNullOrEmpty(this.block.GetUserNotes()) ? StringTable2.cca(-1952062836) : this.block.GetUserNotes());
    }

    protected override void OnViewRetired()
    {
        // A new delegate over the same instance and method compares equal to the one added in
        // Bind, so this removes that registration.
        this.block.RemoveChangedHandler(new Action(this.Refresh));
        this.levelMeter.SetLevelProvider(null);
        // After this the row holds no block, and Bind must run again before the row is used.
        this.block = null;
        this.portsHandler.SetProject(null);
        base.OnViewRetired();
    }

    /// <summary>
    /// The block's host is cast to Rack for the ports handler. The handler gets null when the host
    /// is some other type.
    /// </summary>
    public void Bind(OutputPortsBlock a)
    {
        this.block = a;
        this.block.AddChangedHandler(new Action(this.Refresh));
        this.levelMeter.SetLevelProvider(a.GetGainRouter());
        this.portsHandler.SetProject(this.block.GetHost() as Rack);
        // Refresh runs now so the widgets show the block's current state without waiting for a
        // change notification.
        this.Refresh();
        // The slider tag's label depends on the host: IsAdaRack hosts get a table string and
        // others get TransposeController.displayName. Both use a one-element index array holding
        // 0, and the early return keeps the second assignment from overwriting the first.
        if (a.GetHost().IsAdaRack())
        {
            this.gainSlider.Tag = new IndexSelection(StringTable2.cca(-1952059732), new int[1]);
            return;
        }
        this.gainSlider.Tag = new IndexSelection(TransposeController.displayName, new int[1]);
    }

    bool IBindingHost.KeepsBindingObject()
    {
        // Returning false lets WorkspaceLayout.OnChildFocus make this row's block the shell's
        // active object when focus enters the row.
        return false;
    }

    object IBindingHost.GetBindingObject()
    {
        return this.block;
    }

    private Menu BuildMenu()
    {
        // IsAdaRack hosts get two extra items and a separator ahead of the block's command item.
        // Other hosts get only the command item.
        if (this.block.GetHost().IsAdaRack())
        {
            return new Menu(null)
            {
                InitItems = new MenuBase[]
                {
                    new MenuItem(Localizer.Localize(StringTable2.cca(-1952115291)), StringTable2.cca(-1952089043)),
                    new MenuItem(Localizer.Localize(StringTable2.cca(-1952114098)), StringTable2.cca(-1952088891)),
                    new MenuSeparator(),
                    new CommandMenuItem(this.block, null, false, null)
                }
            };
        }
        return new Menu(null)
        {
            InitItems = new MenuBase[]
            {
                new CommandMenuItem(this.block, null, false, null)
            }
        };
    }

    ICommandTarget IProvideCommandTarget.GetCommandTarget(string a)
    {
        // The command name is ignored, so every request gets the ports handler's target.
        return this.portsHandler.GetCommandTarget();
    }

    private void ToggleExpanded()
    {
        // Flips the block's current expansion through the enclosing TrackTreeView. The toggle's
        // checked state is read back from the block in Refresh.
        base.SuperviewOfType<TrackTreeView>().SetItemExpanded(this.block, !this.block.IsExpanded());
    }

    private void OnGainChanged(double value)
    {
        // The slider reports a double but the block takes a float, so precision beyond float is
        // dropped.
        this.block.SetOutputGain((float)value);
    }
}
