/*
 * A Button drawn as a check box. The constructor reserves room on the left for the box and
 * installs a glyph that draws from the drawing context's control state. OnClick flips StateChecked
 * before the base click runs, so handlers see the new value.
 */
using SkiaSharp;

namespace GuiKit.Composited
{
	/// <summary>
	/// A button drawn as a check box with its caption; a click flips StateChecked before Click runs.
	/// </summary>
	public class ToggleCheckBox : Button
	{
		const double BoxSize = 13, Gap = 6;

		public ToggleCheckBox(string caption) : base(caption)
		{
			Gravity = Gravity.Left | Gravity.CenterVertical;
			// The left padding is 13 + 6 = 19, which keeps the caption clear of the box.
			Padding = new EdgeInsets(BoxSize + Gap, 2, 2, 2);
			Image = new CheckGlyph();
		}

		public override void OnClick()
		{
			StateChecked = !StateChecked;
			base.OnClick();
		}

		/// <summary>
		/// The box at the left edge, ticked in the Checked state.
		/// </summary>
		sealed class CheckGlyph : IDeviceContextDrawable, IStateSensitiveDrawable
		{
			public void Draw(DrawingContext ctx, Rectangle r)
			{
				var state = ctx.DrawableControlState;
				// The box is centred vertically. In a rect 23 high, its top is r.Top + (23 - 13) /
				// 2 = r.Top + 5.
				var box = new Rectangle(r.Left + 1, r.Top + (r.Height - BoxSize) / 2, BoxSize, BoxSize);
				var ink = (state & ControlState.Disabled) != 0 ? Color.Gray : Color.Black;
				ctx.FillRectangle(box, ink);
				// Filling a rect deflated by one leaves a one-pixel ink frame, with hover shading
				// inside it.
				ctx.FillRectangle(box.Deflate(new EdgeInsets(1)), (state & ControlState.MouseOver) != 0 ? new Color(0xFFE5F1FBu) : Color.White);
				if ((state & ControlState.Checked) == 0)
					return;
				using (var path = new SKPath())
				using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2, Color = ink.ToSK() })
				{
					path.MoveTo((float)(box.Left + 3), (float)(box.Top + BoxSize / 2));
					// The tick runs from the left middle down to a point about 42% across near the
					// bottom, then up to the top right.
					path.LineTo((float)(box.Left + BoxSize * 0.42), (float)(box.Bottom - 3.5));
					path.LineTo((float)(box.Right - 3), (float)(box.Top + 3));
					ctx.Canvas.DrawPath(path, paint);
				}
			}

			public bool DoesNeedRedraw(ControlState oldState, ControlState newState)
			{
				// Draw reads only the Checked, Disabled and MouseOver bits, so only a change in
				// one of those needs a redraw.
				return ((oldState ^ newState) & (ControlState.Checked | ControlState.Disabled | ControlState.MouseOver)) != 0;
			}
		}
	}
}
