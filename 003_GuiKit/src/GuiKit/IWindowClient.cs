using System;

namespace GuiKit
{
	/// <summary>
	/// The child window that fills a Window's client area. The window attaches it, keeps it sized
	/// to the client area and tells it when it shows, hides or gets the focus.
	/// </summary>
	public interface IWindowClient : IDisposable
	{
		IntPtr Handle { get; }

		void AttachWindow(Window window);

		void DetachWindow();

		/// <summary>
		/// The size the content would like, in window units (native pixels / WindowScale).
		/// </summary>
		Size GetClientMinSize();

		void WindowWillShow();

		void WindowWillHide();

		/// <summary>
		/// Gives the keyboard focus to the client (or to the control in it that had it last).
		/// </summary>
		void FocusClient();

		object GetContentObject();
	}
}
