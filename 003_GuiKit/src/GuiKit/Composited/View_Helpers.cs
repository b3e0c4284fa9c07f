using System;

namespace GuiKit.Composited {
	public partial class View {
		internal IViewHost Host {
			get { return host; }
		}

		/// <summary>
		/// Converts to screen coordinates in DPI-independent units.
		/// </summary>
		public Rectangle ToScreen(Rectangle rect) {
			return ToScreenNative(rect) / SystemMetrics.SystemScale;
		}

		/// <summary>
		/// Runs the callback later from the UI thread's message loop.
		/// </summary>
		protected void PostedCallback(Action callback) {
			GuiKit.PostedCallback.Invoke(callback);
		}
	}
}
