namespace GuiKit
{
	/// <summary>
	/// Draws another drawable inset by a padding.
	/// </summary>
	public class PaddedDrawable : IDeviceContextDrawable, IStateSensitiveDrawable, IDrawableWithNaturalSize
	{
		public PaddedDrawable(IDrawable drawable, EdgeInsets padding)
		{
			Drawable = drawable;
			Padding = padding;
		}

		public IDrawable Drawable { get; set; }
		public EdgeInsets Padding { get; set; }

		/// <summary>
		/// The inner drawable's own size plus the padding.
		/// </summary>
		public Size PointSize
		{
			get
			{
				var inner = Drawable as IDrawableWithNaturalSize;
				return (inner == null ? Size.Empty : inner.PointSize) + Padding.TotalSize;
			}
		}

		public void Draw(DrawingContext ctx, Rectangle r)
		{
			// The context keeps the current control state, so state-selected drawables still pick.
			ctx.DrawDrawable(Drawable, r.Deflate(Padding), ctx.DrawableControlState);
		}

		public bool DoesNeedRedraw(ControlState oldState, ControlState newState)
		{
			return Drawable.DoesNeedRedraw(oldState, newState);
		}
	}
}
