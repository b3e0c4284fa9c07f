/*
 * Spacer view 22 wide; when given false, it shows the ExpandLeft image, centred at the bottom, as
 * its background.
 */
using GuiKit;

internal sealed class IconSpacerView : GuiKit.Composited.View
{
    bool _isNTVisible;

    public IconSpacerView(bool ntVisible)
    {
        _isNTVisible = ntVisible;
        Width = 22;
        Height = -1;
        if (!_isNTVisible)
        {
            Background = new ImageDrawable("CantabileApp.Resources.ExpandLeft.png", Gravity.CenterBottom);
        }
    }
}
