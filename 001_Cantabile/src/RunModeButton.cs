/*
 * Shows a small square button whose icon reflects a run mode, with an active flag that overrides
 * the mode's icon. The setters redraw only on a real change, and the base pointer preview is
 * skipped while the Ctrl key is down.
 */
using GuiKit;

internal sealed class RunModeButton : GuiKit.Composited.Button
{
    /// <summary>
    /// Windows virtual-key code for the Ctrl key.
    /// </summary>
    private const int VK_CONTROL = 17;

    protected ImageDrawable idleIcon;
    protected ImageDrawable suspendedIcon;
    protected ImageDrawable runningIcon;
    protected ImageDrawable activeIcon;
    protected Cantabile.RunMode runMode;
    private bool _active;

    public RunModeButton() : base(string.Empty)
    {
        AccessibilityText = Localizer.Localize(StringTable2.Get(-1952160351));
        Width = 22;
        Height = 22;
        // The checked state draws the standard button background and the pressed state draws the
        // input image; no other state has an option here.
        Background = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
        {
            new StyleSelector<IDrawable>.Option(ControlState.Checked, ControlState.Checked, GuiTheme.ButtonDrawable),
            new StyleSelector<IDrawable>.Option(ControlState.Pressed, ControlState.Pressed, GuiTheme.InputImage),
        });

        idleIcon = new ImageDrawable(new GuiKit.Image(StringTable2.Get(-1952183443)), GuiKit.Gravity.Center);
        suspendedIcon = new ImageDrawable(new GuiKit.Image(StringTable2.Get(-1952183540)), GuiKit.Gravity.Center);
        base.Gravity = GuiKit.Gravity.Center;
        runningIcon = new ImageDrawable(new GuiKit.Image(StringTable2.Get(-1952183512)), GuiKit.Gravity.Center);
        activeIcon = new ImageDrawable(new GuiKit.Image(StringTable2.Get(-1952183355)), GuiKit.Gravity.Center);

        // Called after all four icons exist, so an image is set from the start. Because the button
        // begins inactive, the image comes from the default run mode.
        UpdateImage();
        TakesFocusOnClick = false;
    }

    private void UpdateImage()
    {
        // Active takes precedence over every run mode. Suspended and Running have their own icons,
        // and any other mode falls back to the idle icon.
        if (_active)
        {
            base.Image = activeIcon;
            return;
        }

        switch (runMode)
        {
            case Cantabile.RunMode.Suspended:
                base.Image = suspendedIcon;
                break;

            case Cantabile.RunMode.Running:
                base.Image = runningIcon;
                break;

            default:
                base.Image = idleIcon;
                break;
        }
    }

    public bool IsActive()
    {
        return _active;
    }

    public void SetActive(bool active)
    {
        if (_active == active)
            return;
        _active = active;
        UpdateImage();
    }

    public Cantabile.RunMode GetRunMode()
    {
        return runMode;
    }

    public void SetRunMode(Cantabile.RunMode mode)
    {
        if (runMode != mode)
        {
            runMode = mode;
            UpdateImage();
        }
    }

    protected override bool OnPreviewPointerEvent(GuiKit.Composited.View view, PointerEvent pointerEvent, int pointerIndex, Vector position)
    {
        // With Ctrl held, the base class's preview handling is skipped and false is returned.
        if (GuiKit.Keyboard.IsKeyPressed(VK_CONTROL))
            return false;
        return base.OnPreviewPointerEvent(view, pointerEvent, pointerIndex, position);
    }
}
