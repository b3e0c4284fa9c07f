/*
 * A horizontal, composited bar of tab buttons that reports selection changes. Each Tab holds a
 * content view; clicking it calls the parent bar's SetSelected, which updates every tab's selected
 * state and raises SelectionChanged, then gives focus to the bar's superview. LayoutSubviews
 * switches all tabs between two width settings depending on whether their natural widths fit the
 * bar. A pointer press on anything other than a Tab raises OutsidePressed through the preview
 * hook. TabButton supplies the shared styling, and ArrowButton adds a popup arrow image at its
 * right edge.
 */
using System;
using System.Linq;

using GuiKit;
using GuiKit.Composited;

public sealed class TabBar : LinearLayout
{
    /// <summary>
    /// True while the tabs use the width setting for when they don't fit; it lets LayoutSubviews
    /// change widths only when the fit state flips, not on every pass.
    /// </summary>
    bool m_buttonsWrappedAround;

    public TabBar() : base(Orientation.Horizontal)
    {
        RenderMode = RenderMode.Composited;
        Width = -1;
        Height = 32;
        Background = new Gradient(GuiTheme.SelectionColor, GuiTheme.SelectionTextColor, true);
        Gravity = Gravity.CenterVertical | Gravity.Left;
    }

    public override void LayoutSubviews()
    {
        double totalWidth = 0;
        // Sums each tab's width measured with unlimited horizontal space at the bar's current
        // height.
        foreach (var button in SubViews.OfType<Tab>())
        {
            totalWidth += button.Measure(double.MaxValue, Bounds.Height).Width;
        }

        // Example: three tabs measuring 80 each total 240, so in a 200-wide bar they are all set
        // to width -1.
        if (totalWidth > Bounds.Width)
        {
            if (!m_buttonsWrappedAround)
            {
                foreach (var button in SubViews.OfType<Tab>())
                {
                    button.Width = -1;
                }
                m_buttonsWrappedAround = true;
            }
        }
        else
        {
            if (m_buttonsWrappedAround)
            {
                foreach (var button in SubViews.OfType<Tab>())
                {
                    button.Width = -2;
                }
                m_buttonsWrappedAround = false;
            }
        }

        // Widths are adjusted before the base layout so it positions the tabs with the new values.
        base.LayoutSubviews();
    }

    /// <summary>
    /// Receives the newly selected tab and whether the change counts as a click (see SelectTab).
    /// </summary>
    public Action<Tab, bool> SelectionChanged;

    // Raised when the pointer goes down on something other than a tab
    event Action OutsidePressed;

    public Action<Tab> TabChosen;

    protected void RaiseSelectionChanged(Tab tab, bool isClick)
    {
        SelectionChanged?.Invoke(tab, isClick);
    }

    public void AddOutsidePressHandler(Action handler)
    {
        OutsidePressed += handler;
    }

    public void RemoveOutsidePressHandler(Action handler)
    {
        OutsidePressed -= handler;
    }

    protected override bool OnPreviewPointerEvent(View view, PointerEvent type, int buttons, Vector position)
    {
        if (type == PointerEvent.Down)
        {
            // The event is passed on to the base handler whatever view was pressed.
            if (!(view is Tab))
            {
                OutsidePressed?.Invoke();
            }
        }

        return base.OnPreviewPointerEvent(view, type, buttons, position);
    }

    public Tab FindTab<T>()
    {
        foreach (var button in SubViews.OfType<Tab>())
        {
            // Matches on the content's runtime type, so a base class or interface as T also
            // matches its subtypes.
            if (button.GetContent() != null && button.GetContent() is T)
            {
                return button;
            }
        }

        return null;
    }

    // Get the index of the selected tab
    public int IndexOfSelected()
    {
        // The index counts only Tab subviews, not any other subviews.
        return EnumerableExtensions.FindFirstIndex(SubViews.OfType<Tab>(), x => x.StateSelected);
    }

    public void SelectIndex(int index)
    {
        var buttons = SubViews.OfType<Tab>().ToList();
        // An index past the end wraps to the first tab, e.g. 5 with three tabs selects index 0; a
        // hidden (Gone) tab is left unselected.
        if (index >= buttons.Count)
            index = 0;

        var button = buttons[index];
        if (button != null && !button.Gone)
        {
            SelectTab(button);
        }
    }

    // Select a tab
    internal void SetSelected(Tab tab, bool isClick)
    {
        // Get the currently selected tab
        var selected = GetSelected();

        // Ignore if already selected or hidden
        if (selected == tab || tab.Gone)
            return;

        // Writes every tab, so any previously selected one is cleared and only the given tab ends
        // up selected.
        foreach (var b in SubViews.OfType<Tab>())
        {
            b.StateSelected = (b == tab);
        }

        RaiseSelectionChanged(tab, isClick);
    }

    // Find the currently selected tab
    public Tab GetSelected()
    {
        // SingleOrDefault yields null when no tab is selected.
        return SubViews.OfType<Tab>().SingleOrDefault(x => x.StateSelected);
    }

    public void SelectTab(Tab tab)
    {
        // Programmatic selection counts as a click only when the superview's FocusPresence is
        // non-zero.
        SetSelected(tab, Superview.FocusPresence != 0);
    }

    public sealed class Tab : TabButton
    {
        /// <summary>
        /// The view this tab stands for, returned by GetContent and matched by FindTab.
        /// </summary>
        View m_Content;

        public Tab(string title, View content) : base(title)
        {
            m_Content = content;
            Multiline = false;
        }

        public View GetContent()
        {
            return m_Content;
        }

        public override void OnClick()
        {
            var bar = Superview as TabBar;
            // Outside a TabBar the tab behaves as an ordinary button.
            if (bar == null)
            {
                base.OnClick();
                return;
            }

            bar.SetSelected(this, true);
            // After selecting, focus goes to the bar's superview, the tab's grandparent.
            Superview.Superview.TakeFocus();
        }
    }

    public class TabButton : Button
    {
        public TabButton(string title) : base(title)
        {
            Font = GuiTheme.BoldFont;
            // Text colour depends on control state: one colour when pressed, another when
            // selected, and a default otherwise.
            TextColor = new SelectColor(new[]
            {
                new StyleSelector<Color>.Option(ControlState.Pressed, ControlState.Pressed, GuiTheme.MenuColor),
                new StyleSelector<Color>.Option(ControlState.Selected, ControlState.Selected, GuiTheme.MenuTextColor),
                new StyleSelector<Color>.Option(GuiTheme.MenuColor)
            });
            // Background images are given only for the pressed and selected states, with no
            // default option.
            Background = new SelectDrawable(new[]
            {
                new StyleSelector<IDrawable>.Option(ControlState.Pressed, ControlState.Pressed, new NineSliceImage("Cantabile.Gui/Resources/switcher_bg_hover.png", new EdgeInsets(10, 1, 10, 1), 1f)),
                new StyleSelector<IDrawable>.Option(ControlState.Selected, ControlState.Selected, new NineSliceImage(StringTable2.cca(-1952174626), new EdgeInsets(10, 1, 10, 1), 1f))
            });
            Padding = new EdgeInsets(15, 0, 15, 0);
            DrawPadding = new EdgeInsets(3, 0, 3, 0);
            Height = 22;
            Gravity = Gravity.CenterVertical | Gravity.Left;
            // Tabs don't take focus themselves; Tab.OnClick hands focus to the bar's superview
            // instead.
            TakesFocus = false;
        }
    }

    /// <summary>
    /// A button that draws an arrow image beside its caption
    /// </summary>
    public sealed class ArrowButton : Button
    {
        Image m_ImageNormal;
        Image m_ImageClicked;

        public ArrowButton() : base(string.Empty)
        {
            Font = GuiTheme.BoldFont;
            TextColor = new SelectColor(new[]
            {
                new StyleSelector<Color>.Option(ControlState.Pressed, ControlState.Pressed, GuiTheme.MenuTextColor),
                new StyleSelector<Color>.Option(GuiTheme.MenuColor)
            });
            Background = new SelectDrawable(new[]
            {
                new StyleSelector<IDrawable>.Option(ControlState.Pressed, ControlState.Pressed, new NineSliceImage("Cantabile.Gui/Resources/switcher_bg_hover.png", new EdgeInsets(10, 1, 10, 1), 1f))
            });

            DrawPadding = new EdgeInsets(3, 0, 20, 0);
            Height = 22;
            Gravity = Gravity.CenterVertical | Gravity.Left;
            TakesFocus = false;


            // The wide right padding leaves room for the arrow image drawn beside the caption.
            Padding = new EdgeInsets(5, 0, 35, 0);

            m_ImageNormal = new Image("Cantabile.Gui/Resources/switcher_popup.png");
            m_ImageClicked = new Image("Cantabile.Gui/Resources/switcher_popup_click.png");
        }

        protected override void OnDrawCaption(DrawingContext dc)
        {
            base.OnDrawCaption(dc);
            // The arrow swaps to the clicked image while pressed and is drawn right-aligned in the
            // bounds inset by 5 horizontally.
            var image = StatePressed ? m_ImageClicked : m_ImageNormal;
            dc.DrawImage(image, Bounds.Inflate(-5, 0), Gravity.Right | Gravity.CenterVertical, 1);
        }
    }
}
