namespace GuiKit
{
	/// <summary>
	/// Fills its rectangle with a linear gradient from one colour to another.
	/// </summary>
	public class Gradient : IDeviceContextDrawable
	{
		public Gradient(Color colorA, Color colorB, bool vertical = true)
		{
			ColorA = colorA;
			ColorB = colorB;
			Vertical = vertical;
		}

		public Color ColorA { get; }
		public Color ColorB { get; }
		public bool Vertical { get; }

		public void Draw(DrawingContext ctx, Rectangle r)
		{
			ctx.FillGradient(r, ColorA, ColorB, Vertical);
		}
	}
}
