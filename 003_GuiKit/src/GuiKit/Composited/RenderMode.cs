namespace GuiKit.Composited
{
	/// <summary>
	/// How a view is drawn. Composited (also called Default, the value a view starts with) draws
	/// the view into its rasterized ancestor's bitmap, or live when it has none. Rasterized
	/// (Cached) keeps the view and its composited subviews in a bitmap of its own; MustRasterize
	/// becomes Rasterized, or Composited below a view that is not rasterized. Direct always draws
	/// live and is never rasterized.
	/// </summary>
	public enum RenderMode
	{
		Composited,
		Default = Composited,
		Direct,
		Rasterized,
		Cached = Rasterized,
		MustRasterize,
		// Other names the program uses for the same modes.
		Compositer = Composited,
		RealTime = Direct,
		Overlay = Direct,
		Buffered = Rasterized,
		Memory = Rasterized,
		TransparentSurface = Rasterized,
		Layer = MustRasterize,
	}
}
