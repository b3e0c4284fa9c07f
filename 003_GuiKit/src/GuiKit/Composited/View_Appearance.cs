/*
 * Holds per-view debug labels and fonts. Changing a view's font remeasures and repaints it, and
 * the shared defaults fall back to the system fonts when unset or set to null.
 */
namespace GuiKit.Composited {
	public partial class View {
		#region View Appearance
		public string DebugName { get; set; }

		public bool DebugFlag { get; set; }

		#region Fonts
		// Font

		Font viewFont;

		public Font Font {
			get { return viewFont; }
			set {
				viewFont = value;
				OnMeasureChanged();
				Invalidate();
			}
		}

		static Font defaultFont;
		static Font defaultBoldFont;

		public static Font DefaultFont {
			get { return defaultFont ?? SystemMetrics.SystemFont; }
			set { defaultFont = value; }
		}

		public static Font DefaultBoldFont {
			get { return defaultBoldFont ?? SystemMetrics.BoldSystemFont; }
			set { defaultBoldFont = value; }
		}
		#endregion Fonts
		#endregion View Appearance
	}
}
