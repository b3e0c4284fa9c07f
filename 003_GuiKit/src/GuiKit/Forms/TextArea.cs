/*
 * A multi-line edit control with a vertical scrollbar. ES_WANTRETURN keeps Enter as a newline
 * instead of passing it to the dialog.
 */
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// A multi-line native edit control.
	/// </summary>
	public class TextArea : TextBase
	{
		const uint ES_MULTILINE = 0x0004, ES_AUTOVSCROLL = 0x0040, ES_WANTRETURN = 0x1000;

		public TextArea()
		{
			CreateNative("EDIT", Win32.WS_CHILD | Win32.WS_VISIBLE | Win32.WS_TABSTOP | Win32.WS_VSCROLL | ES_MULTILINE | ES_AUTOVSCROLL | ES_WANTRETURN, Win32.WS_EX_CLIENTEDGE);
		}

		public override Size SizeToFit(Size size)
		{
			// Four standard rows tall and 200 wide, whatever space is offered.
			return new Size(200, StandardHeight * 4);
		}
	}
}
