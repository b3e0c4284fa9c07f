/*
 * Declares the dirty region that a rasterized view accumulates until Rasterize repaints it and
 * clears it.
 */
using SkiaSharp;

namespace GuiKit.Composited {
	public partial class View {
		#region Invalidation

		Region realized = null;

		#endregion
	}
}
