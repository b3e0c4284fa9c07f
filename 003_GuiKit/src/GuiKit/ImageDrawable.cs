namespace GuiKit
{
	/// <summary>
	/// Draws an image at its natural size, placed in the target rectangle by gravity.
	/// </summary>
	public class ImageDrawable : IDeviceContextDrawable, IDrawableWithNaturalSize
	{
		public ImageDrawable(Image image, Gravity gravity)
		{
			Image = image;
			Gravity = gravity;
		}

		public ImageDrawable(string imageName, Gravity gravity)
			: this(new Image(imageName), gravity)
		{
		}

		/// <summary>
		/// The image recoloured with <paramref name="tint"/>.
		/// </summary>
		public ImageDrawable(string imageName, Gravity gravity, Color tint)
			: this(new Image(imageName).Recolor(tint), gravity)
		{
		}

		public Image Image { get; set; }
		public Gravity Gravity { get; set; }
		public float Alpha { get; set; } = 1f;

		public Size PointSize => Image == null ? Size.Empty : Image.PointSize;

		public void Draw(DrawingContext ctx, Rectangle r)
		{
			if (Image != null)
				ctx.DrawImage(Image, r, Gravity, Alpha);
		}
	}
}
