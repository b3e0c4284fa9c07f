/*
 * Yields the form's content view when one is set, else nothing.
 */
namespace GuiKit.Forms
{
	using System;
	using System.Collections.Generic;

	public partial class Form : View, IWindowClient, IDisposable
	{
		IEnumerable<View> AllWindowSubViews()
		{
			if (_contentView != null)
				yield return _contentView;
		}
	}
}
