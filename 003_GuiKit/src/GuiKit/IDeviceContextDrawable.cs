namespace GuiKit
{
	/// <summary>
	/// A drawable that paints itself through a <see cref="DrawingContext"/>.
	/// </summary>
	public interface IDeviceContextDrawable : IDrawable
	{
		void Draw(DrawingContext ctx, Rectangle r);
	}
}
