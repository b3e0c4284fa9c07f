/*
 * Shows a titled, multi-select list of the audio engine's enabled ports, each row with a checkbox
 * whose state is read from and written to the autosave service. The panel is its own list
 * provider, so the ListView gets its row count and row views from the cached _triggers list. That
 * cache is filled in the constructor and refilled whenever the host reports a session change.
 */
using GuiKit;
using GuiKit.Composited;
using System.Collections.Generic;
using System.Linq;

public sealed class ItemListPanel : LinearLayout, IListProvider
{
    const int VirtualKeyControl = 0x11;

    public ItemListPanel()
      : base(Orientation.Vertical)
    {
        AutomationGroup = true;
        AutomationId = "CueTriggerPicker";

        Width = -1;
        Height = 220;
        MinHeight = 20;
        MaxHeight = 400;

        // The order matters: index 0 is the header label and index 1 is the ListView, which the
        // rest of the class reaches as SubViews[1].
        InitSubViews = new View[]
        {
            new Label(Localizer.Localize("TriggerPicker")) { Width=-1, Height=22, Gravity = Gravity.Left|Gravity.CenterVertical, Multiline = false, Background = new Gradient(GuiTheme.SelectionColor, GuiTheme.SelectionTextColor, true), Padding = new EdgeInsets(3, 0, 0, 0), Font = GuiTheme.DefaultFont, TextColor = GuiTheme.SuccessColor },
            new ListView() { Background = GuiTheme.ButtonFaceColor, Width=-1, Height=-1, VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar, HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar, MultiSelect = true, ListLayout = new VerticalListLayout { FixedItemHeight=28 } },
        };

        ((ListView)this.SubViews[1]).Provider = this;

        // Keeps only ports whose Enabled is true; the list is built once here and replaced
        // wholesale in _reloadTriggers.
        _triggers = HostController.GetInstance().GetAudioEngine().EnumerateAllPorts().Where(x => x.Enabled).ToList();

        HostController.GetInstance().AddSessionChangedHandler(_reloadTriggers);
    }

    List<MonitorItemBase> _triggers = new List<MonitorItemBase>();

    /// <summary>
    /// Runs on each session change; it swaps in a new list rather than mutating the old one, then
    /// has the ListView requery the count and rows through the IListProvider methods below.
    /// </summary>
    void _reloadTriggers()
    {
        _triggers = HostController.GetInstance().GetAudioEngine().EnumerateAllPorts().Where(x => x.Enabled).ToList();
        ((ListView)this.SubViews[1]).ReloadData();
    }

    protected override void OnSubViewKeyEvent(GuiKit.Composited.View subView, GuiKit.Key key)
    {
        if (key.EventKind == KeyEventKind.Down)
        {
            switch (key.KeyCode)
            {
                default:
                    // Ctrl+A selects every row; the Count check keeps the extend target from
                    // becoming -1 on an empty list.
                    if (key.CharCode == 'A' && Keyboard.IsKeyPressed(VirtualKeyControl) && _triggers.Count > 0)
                    {
                        var list = (ListView)this.SubViews[1];
                        // First select row 0 alone, then extend to the last row, so the
                        // whole range ends up selected.
                        list.MoveCurrentItem(0, SelectMode.Select, true);
                        list.MoveCurrentItem(_triggers.Count - 1, SelectMode.Extend, true);
                    }
                    break;
            }
        }

        // The event still goes on to the base after Ctrl+A, so it is not consumed here.
        base.OnSubViewKeyEvent(subView, key);
    }



    void IListProvider.SetList(ListView list)
    {
    }

    int IListProvider.GetItemCount()
    {
        return _triggers?.Count ?? 0;
    }

    bool IListProvider.IsHeaderItem(int index)
    {
        return false;
    }

    View IListProvider.GetItemView(int index)
    {
        // Takes a recycled ItemRow when the ListView has one and builds a new one otherwise;
        // either way Bind overwrites its label and checkbox.
        var view = (this.SubViews[1] as ListView).GetReusableView<ItemRow>();
        if (view == null)
            view = new ItemRow();
        view.Bind(_triggers[index]);
        return view;
    }

    double IListProvider.GetItemHeight(int index)
    {
        // Matches the FixedItemHeight of 28 given to the VerticalListLayout in the constructor.
        return 28;
    }

    void IListProvider.OnItemClicked(int index, PointerKind kind)
    {
    }

    /// <summary>
    /// One list row: a checkbox button followed by a single-line label, holding the port it was
    /// last bound to in _cue.
    /// </summary>
    sealed class ItemRow : ListViewRow
    {
        MonitorItemBase _cue;
        Label _label;
        Button _check;

        /// <summary>
        /// Shared by all rows; the options run from the most specific state combinations down to a
        /// last entry with no state, which shows the empty box.
        /// </summary>
        static SelectDrawable _checkImage = new SelectDrawable(
            new StyleSelector<IDrawable>.Option[]
            {
                // Active, Checked
                new StyleSelector<IDrawable>.Option(ControlState.StateActivated | ControlState.StateFocused | ControlState.StateChecked, new ImageDrawable("Cantabile.Resources.Images.CheckBoxSelectedOver.png", Gravity.Center)),
                new StyleSelector<IDrawable>.Option(ControlState.StateActivated | ControlState.StateSelected | ControlState.StateChecked, new ImageDrawable("Cantabile.Resources.Images.CheckBoxSelectedOver.png", Gravity.Center)),

                // Active, Not checked
                new StyleSelector<IDrawable>.Option(ControlState.StateActivated | ControlState.StateFocused, new ImageDrawable("Cantabile.Resources.Images.CheckBoxEmptyOver.png", Gravity.Center)),
                new StyleSelector<IDrawable>.Option(ControlState.StateActivated | ControlState.StateSelected, new ImageDrawable("Cantabile.Resources.Images.CheckBoxEmptyOver.png", Gravity.Center)),

                // Checked
                new StyleSelector<IDrawable>.Option(ControlState.StateChecked, new ImageDrawable("Cantabile.Resources.Images.CheckBoxSelected.png", Gravity.Center)),

                // Not checked
                new StyleSelector<IDrawable>.Option(new ImageDrawable("Cantabile.Resources.Images.CheckBoxEmpty.png", Gravity.Center))
            });


        public ItemRow()
        {
            this.Background = new SelectDrawable(GuiTheme.ButtonFaceColor, null, GuiTheme.SelectedRowGradient, null, null, GuiTheme.SelectedRowGradient, null, null, GuiTheme.SelectedRowGradient);
            this.SubViews.Add(new LinearLayout(Orientation.Horizontal)
            {
                Gravity = Gravity.Left | Gravity.CenterVertical,
                InitSubViews = new View[]
                {
                    _check = new Button(string.Empty)
                    {
                        Width=24,
                        Height=-1,
                        Image = _checkImage,
                        TakesFocus = false,
                        Click=ToggleItem,
                    },
                    _label = new Label()
                    {
                        Text = string.Empty,
                        Font = GuiTheme.DefaultFont,
                        Width=-1,
                        Height = -2,
                        Multiline=false,
                        TextColor=new GuiKit.SelectColor(GuiTheme.SuccessColor, null, GuiTheme.BackdropColor, null, null),
                    }
                }
            });
        }

        /// <summary>
        /// Flips the checkbox first and then stores the new state for _cue, so it acts on whatever
        /// port the row was last bound to.
        /// </summary>
        public void ToggleItem()
        {
            _check.StateChecked = !_check.StateChecked;
            HostController.GetInstance().GetAutosaveService().SetPortEnabled(_cue, _check.StateChecked);
        }

        protected override void OnViewRetired()
        {
            base.OnViewRetired();
        }

        public void Bind(MonitorItemBase cue)
        {
            _cue = cue;

            // Gives "name (a b)", with a the localized Yes or No for IsRunning and b the same for
            // IsInput; a running input port named In 1 shows as In 1 (Yes Yes).
            string text = string.Format("{0} ({1} {2})", cue.Name, cue.IsRunning() ? Localizer.Localize("Yes") : Localizer.Localize("No"), cue.IsInput() ? Localizer.Localize("Yes") : Localizer.Localize("No"));

            // Set label
            _label.Text = text;

            // Rereads the stored state on every bind, so a recycled row does not keep the checkbox
            // of the port it showed before.
            _check.StateChecked = HostController.GetInstance().GetAutosaveService().IsPortEnabled(_cue);
        }
    }
}
