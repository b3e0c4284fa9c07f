/*
 * Pairs an image with fixed edge insets and an alpha so a DrawingContext can draw it stretched to
 * any rectangle; its natural size is the source image's point size.
 */
namespace GuiKit
{
	/// <summary>
	/// An image whose fixed edges keep their size while the middle stretches.
	/// </summary>
	public class NineSliceImage : IDeviceContextDrawable, IDrawableWithNaturalSize
	{
		public NineSliceImage(Image image, EdgeInsets fixedEdges, float alpha = 1f)
		{
			Image = image;
			FixedEdges = fixedEdges;
			Alpha = alpha;
		}

		public NineSliceImage(string imageName, EdgeInsets fixedEdges, float alpha = 1f)
			: this(new Image(imageName), fixedEdges, alpha)
		{
		}

		public Image Image { get; }
		public EdgeInsets FixedEdges { get; }
		public float Alpha { get; }

		public Size PointSize => Image.PointSize;

		/// <summary>
		/// Returns a new instance around the recolored image, keeping the edges and alpha.
		/// </summary>
		public NineSliceImage Recolor(Color color)
		{
			return new NineSliceImage(Image.Recolor(color), FixedEdges, Alpha);
		}

		public void Draw(DrawingContext ctx, Rectangle r)
		{
			ctx.DrawNineSlice(this, r, Alpha);
		}
	}
}
