/*
 * List row that gives keyboard navigation, focus restore, grid borders and colour accents to the
 * rows of a grouped list view. The constructor picks a background and bottom border from the row
 * kind. Focus handling works with the enclosing IListPanel: OnChildFocus saves the focused child's
 * view ID per row type, and TakeFocus reads it back to refocus a matching child. Drawing adds an
 * accent fill and separator lines unless the row is selected. The accent and tint settings also
 * decide the text colour of the row's labels.
 */
using GuiKit;
using GuiKit.Composited;
using GuiKit.Forms;
using System;
using System.Linq;
using View = GuiKit.Composited.View;
using Label = GuiKit.Composited.Label;

public class NavigableListRow : GuiKit.Composited.ListViewRow
{
    private ViewKind _style;
    protected View ContentView;
    bool _topBorder;
    bool _bottomBorder;
    Cantabile.BasicColor _accentColor;
    bool _tinted;

    /// <summary>
    /// The mode is stored first; every listed kind sets both a background and a bottom border, and
    /// any other kind keeps the base defaults.
    /// </summary>
    public NavigableListRow(ViewKind style)
    {
        SetMode(style);

        switch (style)
        {
            case ViewKind.TrackHeader:
                SetBottomBorder(true);
                Background = DefaultBackground;
                break;
            case ViewKind.RegularHilite:
                SetBottomBorder(false);
                Background = DefaultBackground;
                break;
            case ViewKind.RegularNoHilite:
                SetBottomBorder(false);
                Background = DefaultBackground;
                break;
            case ViewKind.TrackGroup:
                Background = _backgroundImage;
                SetBottomBorder(false);
                break;
            case ViewKind.TrackGroupCenter:
                Background = _backgroundImage;
                SetBottomBorder(true);
                break;
            case ViewKind.Instrument:
                Background = SelectedBackground;
                SetBottomBorder(true);
                break;
        }

        TakesFocus = true;
    }

    // Background types
    public static SelectDrawable DefaultBackground = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
        {
            new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Focused, GuiTheme.SelectedRowGradient),
            new StyleSelector<IDrawable>.Option(ControlState.Focused, GuiTheme.HoverRowGradient),
            new StyleSelector<IDrawable>.Option(ControlState.Disabled, GuiTheme.InfoColor)
        });
    /// <summary>
    /// Unlike DefaultBackground, this set also keeps the selected gradient for a selected but
    /// disabled row.
    /// </summary>
    public static SelectDrawable SelectedBackground = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
        {
            new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Focused, GuiTheme.SelectedRowGradient),
            new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Disabled, GuiTheme.SelectedRowGradient),
            new StyleSelector<IDrawable>.Option(ControlState.Focused, GuiTheme.HoverRowGradient),
            new StyleSelector<IDrawable>.Option(ControlState.Disabled, GuiTheme.HoverRowGradient)
        });
    /// <summary>
    /// Shared by all TrackGroup and TrackGroupCenter rows; the last option has no state and
    /// supplies the image drawn when no state option applies.
    /// </summary>
    private static SelectDrawable _backgroundImage = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
        {
            new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Focused, GuiTheme.SelectedRowGradient),
            new StyleSelector<IDrawable>.Option(ControlState.Focused, GuiTheme.HoverRowGradient),
            new StyleSelector<IDrawable>.Option(ControlState.Disabled, new NineSliceImage("/CantabileApp;component/Windows/ListViewClasses/row_background_alt.tga", new EdgeInsets(24, 1, 1, 1), 1)),
            new StyleSelector<IDrawable>.Option(new NineSliceImage("/CantabileApp;component/Windows/ListViewClasses/row_background.tga", new EdgeInsets(24, 1, 1, 1), 1))
        });

    public ViewKind GetMode()
    {
        return _style;
    }

    public void SetMode(ViewKind value)
    {
        _style = value;
    }

    public override void LayoutSubviews()
    {
        if (ContentView != null)
        {
            ContentView.Frame = Bounds;
        }
    }

    /// <summary>
    /// Restores focus to the child whose view ID is the largest one not above the saved ID, falling
    /// back to the first visible focusable child. For example, with focusable children 1, 3 and 5
    /// and a saved ID of 4, child 3 is chosen. A saved ID of 0 always falls back to the first
    /// child. The saved ID is written back unchanged, and the row reports success even when no
    /// child was found.
    /// </summary>
    public override bool TakeFocus()
    {
        var scroller = SuperviewOfType<IListPanel>();
        var restoreId = scroller.RestoreFocusId(GetType());

        // Find the child with a matching view id, or failing that, find the first focusable child
        var child = AllSubViews(false).LastOrDefault(a => a.TakesFocus && a.Visible && a.ID <= restoreId && a.ID != 0 && restoreId != 0) ??
                    AllSubViews(false).FirstOrDefault(a => a.TakesFocus && a.Visible);

        if (child != null)
            child.TakeFocus();

        scroller.SaveFocusId(GetType(), restoreId);
        return true;
    }

    // Command navigation
    protected override bool OnPreviewKeyEvent(View sender, Key ev)
    {
        // Only key-down events are handled here; key-up and other events go straight to the base
        // handling.
        if (ev.EventKind == KeyEventKind.Down)
        {
            if (Keyboard.IsKeyPressed(Keys.Control) == false)
            {
                switch (ev.KeyCode)
                {
                    // Without Control, Left, Right and Tab move focus among the row's children and
                    // scroll the new one into view. The key is consumed even at either end, where
                    // no neighbour is found.
                    case Keys.Left:
                        {
                            var prev = FindPreviousFocusable(FocusedView);
                            if (prev != null)
                            {
                                prev.TakeFocus();
                                prev.EnsureVisible();
                            }
                            return true;
                        }

                    case Keys.Tab:
                        {
                            var next = Keyboard.IsKeyPressed(Keys.Shift) ? FindPreviousFocusable(FocusedView) : FindNextFocusable(FocusedView);
                            if (next != null)
                            {
                                next.TakeFocus();
                                next.EnsureVisible();
                            }
                            return true;
                        }

                    case Keys.Right:
                        {
                            var next = FindNextFocusable(FocusedView);
                            if (next != null)
                            {
                                next.TakeFocus();
                                next.EnsureVisible();
                            }
                            return true;
                        }
                }
            }
            else
            {
                // With Control held, Right checks this row in the grouped list and Left unchecks
                // it. The key is consumed even when no GroupedListBase encloses the row.
                if (ev.KeyCode == Keys.Left || ev.KeyCode==Keys.Right)
                {
                    var parent = SuperviewOfType<GroupedListBase>();
                    if (parent == null)
                        return true;

                    parent.SetItemChecked(this, ev.KeyCode == Keys.Right);
                    return true;
                }
            }
        }

        return base.OnPreviewKeyEvent(sender, ev);
    }

    public override void OnChildFocus(View child)
    {
        base.OnChildFocus(child);

        // TakeFocus restores focus by comparing view IDs, so a child with ID 0 could never be
        // restored and is rejected here.
        if (child.ID == 0)
            throw new InvalidOperationException("View ID's must be set for the current tab order (see FocusScroller class)");

        var scroller = SuperviewOfType<IListPanel>();
        if (scroller!=null)
        {
            scroller.SaveFocusId(GetType(), child.ID);
        }
    }

    // ---------------------------------------------------------------------------
    #region Top/Bottom Borders

    public bool GetTopBorder()
    {
        return _topBorder;
    }

    public void SetTopBorder(bool value)
    {
        if (_topBorder != value)
        {
            _topBorder = value;
            Invalidate();
        }
    }

    public bool GetBottomBorder()
    {
        return _bottomBorder;
    }

    public void SetBottomBorder(bool value)
    {
        if (_bottomBorder != value)
        {
            _bottomBorder = value;
            Invalidate();
        }
    }

    #endregion

    /// <summary>
    /// Accent fill and grid lines are both skipped while the row is selected, so the selected
    /// background shows alone.
    /// </summary>
    protected override void OnDraw(DrawingContext dc)
    {
        base.OnDraw(dc);

        // Draw grid highlights
        if (_accentColor != Cantabile.BasicColor.Default && StateSelected == false)
        {
            var rc = Bounds;
            if (GetMode() == ViewKind.TrackGroup)
            {
                // TrackGroup rows keep the leftmost 16 units free of the accent fill.
                rc.Left += 16;
                rc.Width -= 16;
            }
            dc.FillRectangle(rc, GuiTheme.ControlStateColors[(int)_accentColor]);
        }

        // Draw grid lines
        if (StateSelected == false)
        {
            // Snapping a width of 1 to the pixel scale keeps the separator one device pixel wide,
            // so the line stays sharp at any display scaling.
            double lineWidth = SnapExtensions.Snap(1, PixelScale);
            if (_topBorder)
            {
                dc.FillRectangle(new Rectangle(0, 0, Bounds.Width, lineWidth), GuiTheme.SeparatorColor);
            }
            if (_bottomBorder)
            {
                // The bottom line is placed inside the bounds by subtracting its width from the
                // height.
                dc.FillRectangle(new Rectangle(0, Bounds.Height - lineWidth, Bounds.Width, lineWidth), GuiTheme.SeparatorColor);
            }
        }
    }

    // ---------------------------------------------------------------------------
    #region Background highlight

    public Cantabile.BasicColor GetAccentColor()
    {
        return _accentColor;
    }

    /// <summary>
    /// A changed accent needs a redraw for the fill and a recolour of the labels, because tinted
    /// label text is blended from the accent.
    /// </summary>
    public void SetAccentColor(Cantabile.BasicColor value)
    {
        if (_accentColor == value)
            return;

        _accentColor = value;
        Invalidate();
        _SetLabelColors();
    }

    public bool GetTinted()
    {
        return _tinted;
    }

    /// <summary>
    /// Changing the tint only recolours the labels; the row's own drawing does not depend on it.
    /// </summary>
    public void SetTinted(bool value)
    {
        if (_tinted != value)
        {
            _tinted = value;
            _SetLabelColors();
        }
    }

    /// <summary>
    /// Builds one shared text colour for the row's labels. Pressed, focused and hovered states use
    /// the backdrop colour. Otherwise the overlay colour is used, and when tinted it is blended
    /// with the accent colour at alpha 128, or with the link colour if no accent is set. Only
    /// labels that AllSubViews(false) returns at the time of the call are updated, so labels added
    /// later keep their own colour until this runs again.
    /// </summary>
    void _SetLabelColors()
    {
        // Calcaulate the label color based on the track colors.
        var backgroundColor = GuiTheme.OverlayColor;
        if (_tinted)
        {
            if (_accentColor != Cantabile.BasicColor.Default)
                backgroundColor = Color.Blend(backgroundColor, new Color(GuiTheme.ControlStateColors[(int)_accentColor], 128));
            else
                backgroundColor = Color.Blend(backgroundColor, new Color(GuiTheme.LinkColor, 128));
        }

        var highlightedTextColor = new SelectColor(new StyleSelector<Color>.Option[]
            {
                new StyleSelector<Color>.Option(ControlState.Pressed, ControlState.Pressed, GuiTheme.BackdropColor),
                new StyleSelector<Color>.Option(ControlState.Focused, ControlState.Focused, GuiTheme.BackdropColor),
                new StyleSelector<Color>.Option(ControlState.Hover, ControlState.Hover, GuiTheme.BackdropColor),
                new StyleSelector<Color>.Option(backgroundColor)
            });
        foreach (var label in AllSubViews(false).OfType<Label>())
        {
            label.TextColor = highlightedTextColor;
        }
    }
    #endregion
}
