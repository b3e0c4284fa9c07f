using System;
using System.Collections.Generic;

namespace GuiKit
{
	/// <summary>
	/// A borderless, non-activating, topmost window for menus, popups, tooltips and overlays.
	/// Track shows it and runs the popup tracking loop until it is dismissed.
	/// </summary>
	public class PopupWindow : Window, IPopup
	{
		const uint WM_MOUSEACTIVATE = 0x0021;
		const int MA_NOACTIVATE = 3;

		static readonly List<PopupWindow> s_tracked = new List<PopupWindow>();

		public PopupWindow()
		{
			Resizeable = false;
			CanMinimize = false;
			CanMaximize = false;
			CancelParentMode = true;
		}

		/// <summary>
		/// The innermost popup being tracked, or null.
		/// </summary>
		public static PopupWindow Current
		{
			get { return s_tracked.Count > 0 ? s_tracked[s_tracked.Count - 1] : null; }
		}

		protected override uint GetCreateStyle()
		{
			return WS_POPUP | WS_CLIPCHILDREN;
		}

		protected override uint GetCreateExStyle()
		{
			return WS_EX_TOOLWINDOW | WS_EX_TOPMOST | WS_EX_NOACTIVATE;
		}

		protected override bool ActivateOnShow
		{
			get { return false; }
		}

		protected override bool impl_ShouldRepositionOnShow()
		{
			return true;
		}

		/// <summary>
		/// Shows the popup and tracks it until it closes; returns the EndTrack result, or 0 when it
		/// was dismissed. A popup opened while another is tracked joins that loop and returns 0 at
		/// once.
		/// </summary>
		public int Track()
		{
			Show();
			var eat = GetEatMouseRectNative();
			double s = SystemMetrics.SystemScale;
			var area = new Rectangle(eat.Left / s, eat.Top / s, eat.Width / s, eat.Height / s);
			return PopupTracker.TrackPopup(this, area);
		}

		/// <summary>
		/// Ends the tracking loop, closing every tracked popup; Track returns the result.
		/// </summary>
		public void EndTrack(int result)
		{
			PopupTracker.StopTracking(result);
		}

		/// <summary>
		/// A press inside this rectangle (native screen pixels) that dismisses the popup is not
		/// passed on, so clicking the control that opened the popup does not open it again.
		/// </summary>
		protected virtual Rectangle GetEatMouseRectNative()
		{
			return Rectangle.Empty;
		}

		public IntPtr KeyboardTarget
		{
			get { return Client != null && Client.Handle != IntPtr.Zero ? Client.Handle : Handle; }
		}

		public bool CancelParentMode { get; set; }

		public virtual void OnTrackingStarted()
		{
			s_tracked.Add(this);
		}

		public virtual void OnTrackingActivate()
		{
		}

		public virtual void OnTrackingDeactivate()
		{
		}

		public virtual void OnTrackingFinished()
		{
			s_tracked.Remove(this);
			Hide();
		}

		protected internal override IntPtr WndProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
		{
			if (message == WM_MOUSEACTIVATE)
				return (IntPtr)MA_NOACTIVATE;
			return base.WndProc(hWnd, message, wParam, lParam);
		}
	}
}
