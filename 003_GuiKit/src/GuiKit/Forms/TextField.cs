/*
 * Yields the control's own handle and its edit window handle, skipping either when zero.
 */
namespace GuiKit.Forms
{
	using System;
	using System.Collections.Generic;

	public partial class TextField : TextBase
	{
		IEnumerable<IntPtr> AllEventHandles()
		{
			if (this.Handle != IntPtr.Zero)
				yield return this.Handle;

			if (_entryProvider.EditHwnd != IntPtr.Zero)
				yield return _entryProvider.EditHwnd;
		}
	}
}
