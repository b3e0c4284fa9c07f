/*
 * Label with text centered horizontally, top-aligned, and a 20 top margin.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class CenteredLabel : Label
{
	public CenteredLabel(string a) : base(a)
	{
		TextAlignment = Gravity.TextAlignHorizontalCenter | Gravity.TextAlignTop;
		Width = -1;
		Height = -2;
		MarginTop = 20;
	}
}
