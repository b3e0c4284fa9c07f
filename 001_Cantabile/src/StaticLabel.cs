/*
 * Builds a bold menu button that cannot take focus and serves as a label. Its text uses the
 * backdrop colour when disabled and the success colour otherwise, and the panel image is added to
 * its background.
 */
using GuiKit;
using GuiKit.Forms;

internal sealed class StaticLabel : MenuButton
{
    public StaticLabel(string text) : base(text)
    {
        TextColor = new SelectColor(new[]
        {
            new StyleSelector<Color>.Option(ControlState.Disabled, ControlState.Disabled, GuiTheme.BackdropColor),
            new StyleSelector<Color>.Option(GuiTheme.SuccessColor),
        });
        TakesFocus = false;
        Font = GuiTheme.BoldFont;
        (Background as SelectDrawable).Add(new StyleSelector<IDrawable>.Option(GuiTheme.PanelImage));
    }
}
