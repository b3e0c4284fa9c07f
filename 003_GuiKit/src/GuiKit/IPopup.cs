using System;

namespace GuiKit
{
	/// <summary>
	/// A popup window run by the popup tracking loop. The tracker calls Started once, then
	/// Activate/Deactivate as nested popups open and close above it, and Finished when it closes.
	/// </summary>
	public interface IPopup
	{
		IntPtr Handle { get; }

		/// <summary>
		/// The window that receives keyboard and wheel input while the popup is on top.
		/// </summary>
		IntPtr KeyboardTarget { get; }

		/// <summary>
		/// Whether the active window is sent WM_CANCELMODE before tracking starts.
		/// </summary>
		bool CancelParentMode { get; }

		void OnTrackingStarted();

		void OnTrackingActivate();

		void OnTrackingDeactivate();

		void OnTrackingFinished();
	}
}
