namespace GuiKit
{
	/// <summary>
	/// A drawable with a size of its own, in points.
	/// </summary>
	public interface IDrawableWithNaturalSize : IDrawable
	{
		Size PointSize { get; }
	}
}
