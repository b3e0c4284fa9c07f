namespace GuiKit
{
	/// <summary>
	/// Draws a client's content for a SkiaClientRenderer. The context is scaled to window units.
	/// </summary>
	public interface ISkiaClientRendererSite
	{
		void OnPaint(DrawingContext ctx);
	}
}
