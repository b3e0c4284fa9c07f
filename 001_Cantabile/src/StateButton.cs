/*
 * Small 22 by 22 disclosure button whose image and visibility follow an ActionKind state. SetState
 * updates the image only when the state actually changes. NavigateUp, Indeterminate and
 * NavigateDown each show their own SVG, and any other value hides the button. Clicks made with
 * Control held skip the button handling. Clicking does not take focus, so keyboard focus stays
 * where it was.
 */
using GuiKit;
using GuiKit.Composited;
using GuiKit.Forms;
using View = GuiKit.Composited.View;

internal sealed class StateButton : GuiKit.Composited.Button
{
    public StateButton()
        : base(string.Empty)
    {
        AccessibilityText = Localizer.Localize("Navigate");
        Width = 22;
        Height = 22;
        // The background has options only for pressed and hover, so in other states nothing is
        // shown behind the image.
        Background = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
            {
                new StyleSelector<IDrawable>.Option(ControlState.Pressed, ControlState.Pressed, GuiTheme.ButtonDrawable),
                new StyleSelector<IDrawable>.Option(ControlState.Hover, ControlState.Hover, GuiTheme.InputImage)
            });
        StateOneImage = new ImageDrawable(new Image("ListViewClasses/12_disclosure_Closed.svg"), Gravity.Center);
        StateThreeImage = new ImageDrawable(new Image("ListViewClasses/12_disclosure_Open.svg"), Gravity.Center);
        StateTwoImage = new ImageDrawable(new Image("ListViewClasses/12_disclosure_Alternate.svg"), Gravity.Center);
        // The state is still the enum's default value at this point, so the button starts hidden
        // unless that value is one of the three handled kinds.
        UpdateImage();

        TakesFocusOnClick = false;
    }
    protected ImageDrawable StateOneImage;
    protected ImageDrawable StateThreeImage;
    protected ImageDrawable StateTwoImage;

    protected ActionKind state;

    /// <summary>
    /// The field names do not follow the image files: StateOneImage holds the closed arrow,
    /// StateThreeImage the open one and StateTwoImage the alternate one.
    /// </summary>
    void UpdateImage()
    {
        switch (state)
        {
            case ActionKind.NavigateDown:
                Image = StateTwoImage;
                Visible = true;
                break;
            case ActionKind.Indeterminate:
                Image = StateThreeImage;
                Visible = true;
                break;
            case ActionKind.NavigateUp:
                Image = StateOneImage;
                Visible = true;
                break;
            default:
                Visible = false;
                break;
        }
    }

    public ActionKind GetState()
    {
        return state;
    }

    public void SetState(ActionKind value)
    {
        if (state != value)
        {
            state = value;
            UpdateImage();
        }
    }

    /// <summary>
    /// Returning false while Control is held skips the base button handling entirely, so the press
    /// produces no click.
    /// </summary>
    protected override bool OnPreviewPointerEvent(View sender, PointerEvent e, int button, Vector position)
    {
        // Ignore clicks 
        if (Keyboard.IsKeyPressed(Keys.Control))
            return false;
 
        return base.OnPreviewPointerEvent(sender, e, button, position);
    }
}
