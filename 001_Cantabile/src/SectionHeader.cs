/*
 * Title label with a left margin of -10 and a top margin of 20.
 */
using GuiKit;
using GuiKit.Forms;
using Cantabile;

sealed class SectionHeader : TitleLabel
{
	public SectionHeader(string text) : base(text)
	{
		MarginLeft = -10;
		MarginTop = 20;
	}
}
