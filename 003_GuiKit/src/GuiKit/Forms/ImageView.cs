namespace GuiKit.Forms
{
	/// <summary>
	/// Shows an image at its natural size, placed in the view by Gravity.
	/// </summary>
	public class ImageView : PaintedControl
	{
		Image image;
		Gravity gravity = Gravity.Center;

		public ImageView(Image image)
		{
			this.image = image;
		}

		public Image Image
		{
			get { return image; }
			set
			{
				image = value;
				OnMeasureChanged();
				Redraw();
			}
		}

		public Gravity Gravity
		{
			get { return gravity; }
			set { gravity = value; Redraw(); }
		}

		public override Size SizeToFit(Size size)
		{
			return image == null ? Size.Empty : image.PointSize;
		}

		protected override void OnDraw(DrawingContext ctx, Size size)
		{
			if (image != null)
				ctx.DrawImage(image, new Rectangle(Vector.Zero, size), gravity, IsEffectivelyEnabled ? 1f : 0.5f);
		}
	}
}
