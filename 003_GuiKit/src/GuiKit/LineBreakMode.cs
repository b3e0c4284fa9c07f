using System;

namespace GuiKit
{
	/// <summary>
	/// How text that does not fit is broken: Word wraps at word boundaries, Ellipsis ends the
	/// last line with "…"; without either the text is clipped to one line.
	/// </summary>
	[Flags]
	public enum LineBreakMode
	{
		None = 0,
		Clip = None,
		Word = 1,
		WordWrap = Word,
		Ellipsis = 2,
		TruncateTail = Ellipsis,
	}
}
