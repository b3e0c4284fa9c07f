using System;

namespace GuiKit.WinInterop
{
	/// <summary>
	/// Receives the messages of a subclassed window (see WeakSubclass).
	/// </summary>
	public interface IWndProc
	{
		IntPtr WndProc (IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
	}
}
