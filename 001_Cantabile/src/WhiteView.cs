/*
 * A view with a white background and both dimensions set to -1.
 */
using GuiKit;
using GuiKit.Composited;

internal sealed class WhiteView : View
{
	public WhiteView()
	{
		Background = Color.White;
		Width = -1;
		Height = -1;
	}
}
