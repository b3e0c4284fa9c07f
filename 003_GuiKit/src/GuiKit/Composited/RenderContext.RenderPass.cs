namespace GuiKit.Composited
{
	public partial class RenderContext
	{
		/// <summary>
		/// What a RenderView call draws. Default (Normal) is a host repaint; Composited
		/// (Rasterize) fills a rasterized view's own bitmap, where only composited subviews are
		/// drawn (Rasterized); Raster runs below a view already drawn from its bitmap.
		/// </summary>
		public enum RenderPass
		{
			Default,
			Normal = Default,
			Composited,
			Rasterize = Composited,
			Rasterized,
			Raster,
		}
	}
}
