/*
 * A label for single-line, left-aligned text. When disabled it switches to the backdrop text
 * colour and the input background image; otherwise it uses the icon colour.
 */
using GuiKit;
using GuiKit.Composited;

internal sealed class HighlightLabel : Label
{
    public HighlightLabel()
    {
        TextColor = new SelectColor(new[] {
            new StyleSelector<Color>.Option(ControlState.Disabled, ControlState.Disabled, GuiTheme.BackdropColor),
            new StyleSelector<Color>.Option(GuiTheme.IconColor)
        });
        Background = new SelectDrawable(new[] {
            new StyleSelector<IDrawable>.Option(ControlState.Disabled, ControlState.Disabled, GuiTheme.InputImage),
        });
        Gravity = Gravity.Start | Gravity.CenterVertical;
        Padding = new EdgeInsets(10, 0, 0, 0);
        Multiline = false;
    }
}
