/*
 * A toolbar-style button with an optional arrow sub-button pinned to its right edge. The arrow
 * appears when the control has focus, or once the pointer has rested on it for 0.15 seconds, and
 * it triggers OnClick. The owner supplies behavior through the OnClick, OnPointerPressed,
 * MenuProvider and FilterPredicate delegates. Whether the arrow is visible drives the right
 * padding in LayoutSubviews, so the text does not run under the arrow.
 */
using System;

class MenuButton : GuiKit.Composited.Button, IDocumentPanel
{
    public Action OnClick;
    GuiKit.Composited.Button arrowButton;
    GuiKit.Timer hoverTimer;
    public Action<GuiKit.Vector> OnPointerPressed;
    public Func<GuiKit.Menu> MenuProvider;
    public Func<string, bool> FilterPredicate;

    public MenuButton(string text) : base(text)
    {
        Height = 24;
        Padding = new GuiKit.EdgeInsets(3, 4, 3, 3);
        Gravity = GuiKit.Gravity.LEFT;
        Font = GuiTheme.DefaultFont;
        // Background and text color are chosen by control state through selector lists built from
        // GuiTheme values.
        Background = new GuiKit.SelectDrawable(new[] {
            new GuiKit.StyleSelector<GuiKit.IDrawable>.Option(GuiKit.ControlState.DISABLED, GuiKit.ControlState.DISABLED, GuiTheme.ButtonDrawable),
            new GuiKit.StyleSelector<GuiKit.IDrawable>.Option(GuiKit.ControlState.FOCUSED, GuiKit.ControlState.FOCUSED, GuiTheme.InputImage),
            new GuiKit.StyleSelector<GuiKit.IDrawable>.Option(GuiKit.ControlState.SELECTED, GuiKit.ControlState.SELECTED | GuiKit.ControlState.PRESSED | GuiKit.ControlState.MOUSE_DOWN, GuiTheme.DisabledImage)
        });
        TextColor = new GuiKit.SelectColor(new[] {
            new GuiKit.StyleSelector<GuiKit.Color>.Option(GuiKit.ControlState.DISABLED, GuiKit.ControlState.DISABLED, GuiTheme.BackdropColor),
            new GuiKit.StyleSelector<GuiKit.Color>.Option(GuiKit.ControlState.MOUSE_DOWN, GuiKit.ControlState.MOUSE_DOWN, GuiTheme.BackdropColor),
            new GuiKit.StyleSelector<GuiKit.Color>.Option(GuiKit.ControlState.FOCUSED, GuiKit.ControlState.FOCUSED, GuiTheme.BackdropColor),
            new GuiKit.StyleSelector<GuiKit.Color>.Option(GuiTheme.OverlayColor)
        });
        Multiline = false;
    }

    public static GuiKit.EdgeInsets DefaultPadding = new GuiKit.EdgeInsets(3, 4, 3, 3);

    public override GuiKit.Composited.View HitTest(GuiKit.PointerKind kind, GuiKit.Vector position, bool option)
    {
        // A hidden button takes no hits, even ones that fall within its frame.
        if (Visibility != GuiKit.Visibility.VISIBLE)
            return null;

        // Accept mouse down fall through
        var hit = base.HitTest(kind, position, option);
        if (hit != null)
            return hit;

        // Accept if drop over our bounds
        if (position.X >= this.Frame.Left && position.X < this.Frame.Right)
        {
            return this;
        }
        else
        {
            return null;
        }
    }

    public bool HasArrow()
    {
        return arrowButton != null;
    }

    public void ShowArrow(bool value)
    {
        // Calling this with the current state does nothing, so repeated calls neither create a
        // second arrow nor remove a missing one.
        if (HasArrow() == value)
            return;

        if (value)
        {
            // The arrow is created hidden; UpdateArrowVisible reveals it later on hover or focus.
            arrowButton = new GuiKit.Composited.Button(string.Empty)
            {
                AccessibilityText = Localizer.Localize(StringTable2.cca(-1952179807)),
                Padding = new GuiKit.EdgeInsets(3, 4, 3, 3),
                Gravity = GuiKit.Gravity.LEFT,
                Image = new GuiKit.ImageDrawable(new GuiKit.Image(StringTable2.cca(-1952178615)), GuiKit.Gravity.CENTER),
                Frame = new GuiKit.Rectangle(0, 0, 22, 22),
                TakesFocus = false,
                Visible = false,
                TrackPopup = () =>
                {
                    // With OnClick set, the arrow focuses this button and marks it pressed while
                    // the callback runs, then returns true; without it the arrow returns false.
                    if (OnClick != null)
                    {
                        TakeFocus();
                        StatePressed = true;
                        OnClick();
                        StatePressed = false;
                        return true;
                    }
                    return false;
                }
            };
            SubViews.Add(this.arrowButton);
            this.LayoutSubviews();
        }
        else
        {
            ((GuiKit.Composited.View)this.arrowButton).RemoveFromSuperview();
            arrowButton = null;
        }
    }

    bool IsArrowVisible()
    {
        return this.arrowButton != null && ((GuiKit.LayoutElement)this.arrowButton).Visible;
    }

    void SetArrowVisible(bool value)
    {
        if (this.arrowButton == null)
            return;

        if (((GuiKit.LayoutElement)this.arrowButton).Visible != value)
        {
            ((GuiKit.LayoutElement)this.arrowButton).Visible = value;
            this.LayoutSubviews();
        }
    }

    void UpdateArrowVisible()
    {
        if (this.arrowButton == null)
            return;

        // Visible while the control has focus, or while the pointer is over it and the hover timer
        // has already fired and cleared itself.
        bool visible = (MousePresence != GuiKit.Presence.NONE && this.hoverTimer == null) || FocusPresence != GuiKit.Presence.NONE;
        SetArrowVisible(visible);
    }

    public override void OnFocusPresenceChanged()
    {
        base.OnFocusPresenceChanged();
        if (this.arrowButton != null)
        {
            // The arrow image switches between two images according to whether this button has
            // focus.
            this.arrowButton.Image = new GuiKit.ImageDrawable(new GuiKit.Image(FocusPresence != GuiKit.Presence.NONE ? StringTable2.cca(-1952178585) : StringTable2.cca(-1952178615)), GuiKit.Gravity.CENTER);
            UpdateArrowVisible();
        }
    }

    public override void LayoutSubviews()
    {
        if (this.arrowButton != null)
        {
            // Keeps the arrow's width (22 when created) and places it flush against the right edge
            // at full height.
            this.arrowButton.Frame = new GuiKit.Rectangle(
                Bounds.Right - this.arrowButton.Frame.Width,
                0,
                this.arrowButton.Frame.Width,
                Bounds.Height
            );
        }

        // The right padding becomes the arrow's width when the arrow shows and 3 otherwise; for
        // example, 22 with the arrow visible.
        Padding = new GuiKit.EdgeInsets(
            Padding.Left,
            Padding.Top,
            this.IsArrowVisible() ? this.arrowButton.Frame.Width : 3,
            Padding.Bottom
        );

        base.LayoutSubviews();
    }

    public override void OnMousePresenceChanged()
    {
        if (MousePresence != GuiKit.Presence.NONE)
        {
            // Delay before showing info button so that it doesn't appear 
            // while just moving the mouse past the button.
            if (hoverTimer == null)
            {
                // The callback disposes the timer and nulls the field before calling
                // UpdateArrowVisible, because that check needs hoverTimer to be null to show the
                // arrow.
                hoverTimer = new GuiKit.Timer(0.15, t =>
                {
                    hoverTimer.Dispose();
                    hoverTimer = null;
                    this.UpdateArrowVisible();
                });
                hoverTimer.Start();
            }
        }
        else
        {
            // If the pointer leaves before the delay ends, the timer is dropped, so the arrow
            // never appears for a quick pass.
            if (hoverTimer != null)
            {
                hoverTimer.Dispose();
                hoverTimer = null;
            }
            UpdateArrowVisible();
        }
        base.OnMousePresenceChanged();
    }

    protected override void OnKeyEvent(GuiKit.Key key)
    {
        // When an arrow exists, it handles all key events instead of the button itself.
        if (arrowButton != null)
            arrowButton.DoKeyEvent(key);
        else
            base.OnKeyEvent(key);
    }

    public override void OnContextMenu(GuiKit.PointerKind kind, GuiKit.Composited.View menuOwner, GuiKit.Vector? position)
    {
        // The provider's menu is used only when the button is not selected and the provider
        // returns a menu; it opens at the given position, or at the center of the bounds.
        // Otherwise the base handles the event.
        if (MenuProvider != null && !StateSelected)
        {
            GuiKit.Menu menu = MenuProvider();
            if (menu != null)
            {
                TrackPopupMenu(menu, position ?? Bounds.Center, kind);
                return;
            }
        }

        // Fall thru to base
        base.OnContextMenu(kind, menuOwner, position);
    }

    protected override void OnPointerEvent(GuiKit.PointerEvent pointerEvent, int clickCount, GuiKit.Vector position)
    {
        // A single click goes to OnPointerPressed instead of the base handler, after the pressed
        // state is cleared.
        if (OnPointerPressed != null && pointerEvent == GuiKit.PointerEvent.SINGLE_CLICK)
        {
            StatePressed = false;
            OnPointerPressed(position);
        }
        else
        {
            base.OnPointerEvent(pointerEvent, clickCount, position);
        }
    }

    public bool AcceptTypedText(string path)
    {
        // Returns false when no predicate is set.
        return FilterPredicate != null && FilterPredicate(path);
    }
}
