/*
 * Draws a popup's rounded-rectangle background with an optional triangular pointer, an outer blur
 * shadow and a one-pixel border, and decides where on screen the popup goes. PlaceNative tries up
 * to four sides of an anchor rectangle, calling Place for each; Place overwrites PointerEdge and
 * LocalAnchorPoint and returns a frame in native pixels. Changing the pointer edge, anchor point,
 * corner radius, pointer size or shadow size recomputes ContentInsets, so the first subview sits
 * clear of the shadow and pointer. The outline is built in OnDraw and cached in path until bounds
 * or insets change.
 */
using System;
using SkiaSharp;

namespace GuiKit.Composited
{
	/// <summary>
	/// View for showing a popup's background
	/// </summary>
	public class PopupBackgroundView : View
	{
		Vector localAnchorPoint;
		Gravity pointerEdge;
		Color borderColor = Color.Black;
		Color fillColor = Color.White;
		Color shadowColor = new Color(0, 0, 0, 1);
		/// <summary>
		/// Blur radius of the shadow; the margin reserved around the outline is twice this.
		/// </summary>
		double shadowSize = 3;
		
		float cornerRadius = 2;
		/// <summary>
		/// pointerLength is how far the pointer tip sticks out from its edge; pointerMaxWidth is
		/// the width of its base.
		/// </summary>
		float pointerLength = 10;
		float pointerMaxWidth = 20;
		
		/// <summary>
		/// Cached outline; null means GetPath rebuilds it on the next draw.
		/// </summary>
		SKPath path;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="GuiKit.Composited.PopupBackgroundView"/> class.
		/// </summary>
		public PopupBackgroundView()
		{
			Width = -1;
			Height = -1;
			localAnchorPoint = new Vector(30, 30);
			pointerEdge = Gravity.Top;
			UpdateContentInsets();
		}
		
		/// <summary>
		/// The cached outline depends on Bounds, so it is dropped here, and the first subview,
		/// which holds the content, is resized to ContentBounds.
		/// </summary>
		protected override void OnBoundsChanged()
		{
			if(path != null)
				path.Dispose();
			path = null;
			if(SubViews.Count > 0)
				SubViews[0].Frame = ContentBounds;
			base.OnBoundsChanged();
		}
		
		public Gravity PointerEdge
		{
			get { return pointerEdge; }
			set {
				if(pointerEdge != value) {
					pointerEdge = value;
					UpdateContentInsets();
				}
			}
		}
		
		public Vector LocalAnchorPoint
		{
			get { return localAnchorPoint; }
			set {
				if(localAnchorPoint != value) {
					localAnchorPoint = value;
					UpdateContentInsets();
				}
			}
		}
		
		public double CornerRadius
		{
			get { return cornerRadius; }
			set {
				if(cornerRadius != value) {
					cornerRadius = (float)value;
					UpdateContentInsets();
				}
			}
		}
		
		public Size PointerSize
		{
			get { return new Size(pointerMaxWidth, pointerLength); }
			set {
				if (PointerSize != value) {
					pointerMaxWidth = (float)value.Width;
					pointerLength = (float)value.Height;
					UpdateContentInsets();
				}
			}
		}

		public Color BorderColor
		{
			get { return borderColor; }
			set {
				if(borderColor != value) {
					borderColor = value;
					Invalidate();
				}
			}
		}
		
		public Color FillColor
		{
			get { return fillColor; }
			set {
				if(fillColor != value) {
					fillColor = value;
					Invalidate();
				}
			}
		}	
		
		public Color ShadowColor
		{
			get { return shadowColor; }
			set {
				if(shadowColor != value) {
					shadowColor = value;
					Invalidate();
				}
			}
		}
		
		public double ShadowSize
		{
			get { return shadowSize; }
			set {
				if(shadowSize != value) {
					shadowSize = value;
					UpdateContentInsets();
				}
			}
		}
		
		void UpdateContentInsets()
		{
			if(path != null)
			{
				path.Dispose();
				path = null;
			}
			// Insets are the shadow margin plus one on every side, and the pointer edge also gets
			// pointerLength. With the defaults (shadowSize 3, pointerLength 10, pointer on top)
			// that is 7 on left, right and bottom and 17 on top.
			var newInsets = new EdgeInsets(GetShadowMargin()+1);
			switch(pointerEdge)
			{
				case Gravity.Left:
					newInsets.Left += pointerLength;
					break;
				case Gravity.Top:
					newInsets.Top += pointerLength;
					break;
				case Gravity.Right:
					newInsets.Right += pointerLength;
					break;
				case Gravity.Bottom:
					newInsets.Bottom += pointerLength;
					break;
				default:
					ContentInsets = new EdgeInsets(1);
					break;
			}
			ContentInsets = newInsets;
		}
		
		/// <summary>
		/// The pointer goes on the edge facing the anchor, so placing the popup on the anchor's
		/// Right puts the pointer on its Left edge. Setting PointerEdge and LocalAnchorPoint here
		/// also recomputes ContentInsets for this attempt.
		/// </summary>
		Rectangle Place(double scale, Size clientSize, Rectangle anchorRectNative, Gravity edge, bool withPointer)
		{
			if(withPointer)
			{
				switch(edge)
				{
					case Gravity.Left:
						PointerEdge = Gravity.Right;
						break;
					case Gravity.Top:
						PointerEdge = Gravity.Bottom;
						break;
					case Gravity.Right:
						PointerEdge = Gravity.Left;
						break;
					case Gravity.Bottom:
						PointerEdge = Gravity.Top;
						break;
					default:
						PointerEdge = Gravity.None;
						break;
				}
			}
			else
				PointerEdge = Gravity.None;
			
			var frame = new Rectangle(Vector.Zero, clientSize * ContentScale * scale);
			frame = frame.ApplyOutsets(ContentInsets * ContentScale * scale);
			
			// The anchor rect is shrunk by the shadow margin, plus 4 when a pointer is shown, so
			// the popup's transparent margin overlaps the anchor and the drawn edge or pointer tip
			// lands at or just inside it.
			double offset = GetShadowMargin();
			if(PointerEdge != Gravity.None)
				offset += 4;
			
			var anchorRect = anchorRectNative.Inflate(-offset, -offset);

			
			switch(edge)
			{
				case Gravity.Right:
					// Frames taller than five pointer widths (100 with defaults) are not centred:
					// their top sits 50 scaled units above the anchor's centre, which keeps the
					// pointer near the top.
					if(frame.Height > pointerMaxWidth * 5)
						frame.TopLeft = new Vector(anchorRect.Right, anchorRect.Center.Y - 50 * scale);
					else
						frame.TopLeft = new Vector(anchorRect.Right, anchorRect.Center.Y - frame.Height / 2);
					break;
					
				case Gravity.Left:
					if(frame.Height > pointerMaxWidth*5)
						frame.TopLeft = new Vector(anchorRect.Left - frame.Width, anchorRect.Center.Y - 50 * scale);
					else
						frame.TopLeft = new Vector(anchorRect.Left - frame.Width, anchorRect.Center.Y - frame.Height / 2);
					break;
					
				case Gravity.Bottom:
					frame.TopLeft = new Vector(anchorRect.Center.X - frame.Width / 2, anchorRect.Bottom);
					break;
					
				case Gravity.Top:
					frame.TopLeft = new Vector(anchorRect.Center.X - frame.Width / 2, anchorRect.Top - frame.Height);
					break;
					
			}
			// Anchor centre relative to the frame's top-left, divided by the DPI scale, made
			// relative to the content insets and divided by ContentScale; GetPath puts the pointer
			// tip at this point.
			LocalAnchorPoint = ((anchorRect.Center  - frame.TopLeft) / scale - ContentInsets.TopLeft) / ContentScale;
			return frame;
		}
		
		/// <summary>
		/// Performs the layout
		/// </summary>
		/// <returns>The native frame.</returns>
		/// <param name="clientSize">Client size.</param>
		/// <param name="anchorWindow">Anchor window.</param>
		/// <param name="anchorRectNative">Ancho rect native.</param>
		/// <param name="anchorEdge">Ancho edge.</param>
		/// <param name="withPointer">If set to <c>true</c> with pointer.</param>
		public Rectangle PlaceNative(Size clientSize, Window anchorWindow, Rectangle anchorRectNative, Gravity anchorEdge, bool withPointer)
		{
			// Order is the requested side, its opposite, then the two perpendicular sides. An
			// attempt that fits the work area is returned; otherwise it is slid along its side and
			// accepted if the pointer still fits. If none works, the frame for the requested side
			// is returned even if off screen. Any other anchorEdge throws.
			Gravity[] attempts;
			
			switch(anchorEdge)
			{
				case Gravity.Right:
					attempts = new []{Gravity.Right, Gravity.Left, Gravity.Bottom, Gravity.Top};
					break;
				case Gravity.Left:
					attempts = new []{Gravity.Left, Gravity.Right, Gravity.Bottom, Gravity.Top};
					break;
				case Gravity.Bottom:
					attempts = new []{Gravity.Bottom, Gravity.Top, Gravity.Right, Gravity.Left};
					break;
				case Gravity.Top:
					attempts = new []{Gravity.Top, Gravity.Bottom, Gravity.Right, Gravity.Left};
					break;
				default:
					throw new ArgumentException(ResourceStrings.kz(65669981));
			}
			
			Monitor monitor = null;
			if(anchorWindow != null)
				monitor = anchorWindow.ClosestMonitor;
			if(monitor == null)
				monitor = SystemMetrics.MonitorForNativePoint(anchorRectNative.Center);
			// The monitor comes from the anchor window if there is one, otherwise from the anchor
			// rect's centre; scale is its DPI over 96, so 144 DPI gives 1.5.
			var workArea = monitor.NativeWorkBounds;
			
			double scale = monitor.Dpi / 96;
			
			foreach(var anchorEdgeAttempt in attempts)
			{
				var testRectClamped = Place(scale, clientSize, anchorRectNative, anchorEdgeAttempt, withPointer);
				if(workArea.Contains(testRectClamped))
				{
					// Only the size is converted, by SystemScale over the monitor scale; with
					// SystemScale 1 and scale 1.5 a width of 300 becomes 200.
					testRectClamped.Width *= SystemMetrics.SystemScale/scale;
					testRectClamped.Height *= SystemMetrics.SystemScale/scale;
					return testRectClamped;
				}
				
				var testRectClampedBeforeAdjust = testRectClamped;
				// For Left and Right the frame moves up by its overflow past the bottom, or down
				// to the work area's top; for Top and Bottom it moves left by its overflow past
				// the right, otherwise its left is set to the work area's left.
				switch(anchorEdgeAttempt)
				{
					case Gravity.Left:
					case Gravity.Right:
						if(testRectClamped.Bottom > workArea.Bottom)
							testRectClamped.Top -= testRectClamped.Bottom - workArea.Bottom;
						else if(testRectClamped.Top < workArea.Top)
							testRectClamped.Top = workArea.Top;
						break;
					case Gravity.Top:
					case Gravity.Bottom:
						if(testRectClamped.Right > workArea.Right)
							testRectClamped.Left -= testRectClamped.Right - workArea.Right;
						else
							testRectClamped.Left = workArea.Left;
						break;
				}
				
				if(workArea.Contains(testRectClamped))
				{
					// Moving the frame moves the anchor the other way in frame coordinates, so the
					// shift is added to the anchor point in content units: at scale 1 and
					// ContentScale 1, a frame moved up by 40 raises LocalAnchorPoint.Y by 40.
					LocalAnchorPoint += (testRectClampedBeforeAdjust.TopLeft - testRectClamped.TopLeft) / (scale * ContentScale);
					if(IsAnchorPointValid(testRectClamped))
					{
						testRectClamped.Width *= SystemMetrics.SystemScale/scale;
						testRectClamped.Height *= SystemMetrics.SystemScale/scale;
						return testRectClamped;
					}
				}
			}
			
			{
				// Place runs again because the failed attempts left PointerEdge and
				// LocalAnchorPoint set for other sides.
				var testRectClamped = Place(scale, clientSize, anchorRectNative, anchorEdge, withPointer);
				testRectClamped.Width *= SystemMetrics.SystemScale/scale;
				testRectClamped.Height *= SystemMetrics.SystemScale/scale;
				return testRectClamped;
			}
		}
		
		/// <summary>
		/// The pointer base, pointerMaxWidth wide and centred on the anchor point, must lie within
		/// the outline box shrunk by twice the corner radius, so it stays off the rounded corners;
		/// with no pointer edge any position passes.
		/// </summary>
		bool IsAnchorPointValid(Rectangle frame)
		{
			var range = new Rectangle(Vector.Zero, frame.Size);
			var innerBox = GetPathBounds(range.ApplyInsets(ContentInsets));
			innerBox = innerBox.Inflate(-cornerRadius*2, -cornerRadius*2);
			switch(PointerEdge)
			{
				case Gravity.Left:
				case Gravity.Right:
					return localAnchorPoint.Y - pointerMaxWidth / 2 >= innerBox.Top && localAnchorPoint.Y + pointerMaxWidth / 2 <= innerBox.Bottom;
				case Gravity.Top:
				case Gravity.Bottom:
					return localAnchorPoint.X - pointerMaxWidth / 2 >= innerBox.Left && localAnchorPoint.X + pointerMaxWidth / 2 <= innerBox.Right;
				default:
					return true;
			}
		}
		
		double GetShadowMargin()
		{
			return shadowSize*2;
		}
		
		/// <summary>
		/// The shadow margin is removed on every side and pointerLength on the pointer edge; for
		/// Right and Bottom only the size shrinks, as the left or top stays put.
		/// </summary>
		Rectangle GetPathBounds(Rectangle rect)
		{
			var box = rect.Inflate(-GetShadowMargin(), -GetShadowMargin());
			
			switch(pointerEdge)
			{
				case Gravity.Left:
					box.Left += pointerLength;
					box.Width -= pointerLength;
					break;
				case Gravity.Top:
					box.Top += pointerLength;
					box.Height -= pointerLength;
					break;
				case Gravity.Right:
					box.Width -= pointerLength;
					break;
				case Gravity.Bottom:
					box.Height -= pointerLength;
					break;
			}
			return box;
		}
		
		/// <summary>
		/// The box is snapped to the system scale, moved half a pixel and shrunk by one so the
		/// one-pixel border falls on pixel centres. The outline runs clockwise from the top-left,
		/// each ArcTo rounding a corner, with a triangle inserted on the pointer edge, its tip
		/// pointerLength outside at the anchor coordinate.
		/// </summary>
		SKPath GetPath()
		{
			var b = GetPathBounds(Bounds);
			b = b.Snap(SystemMetrics.SystemScale);
			var c = b.Offset(new Size(.5, .5));
			c.Width--;
			c.Height--;
			var path = new SKPath();
			
			path.MoveTo((float)c.Left + cornerRadius, (float)c.Top);
			if(pointerEdge == Gravity.Top)
			{
				path.LineTo((float)localAnchorPoint.X - pointerMaxWidth/2, (float)c.Top);
				path.LineTo((float)localAnchorPoint.X, (float)c.Top - pointerLength);
				path.LineTo((float)localAnchorPoint.X + pointerMaxWidth/2, (float)c.Top);
			}
			path.ArcTo((float)c.Right, (float)c.Top, (float)c.Right, (float)c.Bottom, cornerRadius);
			
			if(pointerEdge == Gravity.Right)
			{
				path.LineTo((float)c.Right, (float)localAnchorPoint.Y - pointerMaxWidth/2);
				path.LineTo((float)c.Right + pointerLength, (float)localAnchorPoint.Y);
				path.LineTo((float)c.Right, (float)localAnchorPoint.Y + pointerMaxWidth/2);
			}
			path.ArcTo((float)c.Right, (float)c.Bottom, (float)c.Left, (float)c.Bottom, cornerRadius);
			
			if(pointerEdge == Gravity.Bottom)
			{
				path.LineTo((float)localAnchorPoint.X + pointerMaxWidth/2, (float)c.Bottom);
				path.LineTo((float)localAnchorPoint.X, (float)c.Bottom + pointerLength);
				path.LineTo((float)localAnchorPoint.X - pointerMaxWidth/2, (float)c.Bottom);
			}
			path.ArcTo((float)c.Left, (float)c.Bottom, (float)c.Left, (float)c.Top, cornerRadius);
			
			if(pointerEdge == Gravity.Left)
			{
				path.LineTo((float)c.Left, (float)localAnchorPoint.Y + pointerMaxWidth/2);
				path.LineTo((float)c.Left - pointerLength, (float)localAnchorPoint.Y);
				path.LineTo((float)c.Left, (float)localAnchorPoint.Y - pointerMaxWidth/2);
			}
			path.ArcTo((float)c.Left, (float)c.Top, (float)c.Left + cornerRadius, (float)c.Top, cornerRadius);
			
			path.Close();
			return path;
		}

		protected override void OnDraw(DrawingContext ctx)
		{
			base.OnDraw(ctx);
			if(path == null)
				path = GetPath();
			// The outer blur darkens only outside the shape; fill and antialiased border are drawn
			// over it.
			if(shadowSize > 0)
			{
				using(var maskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Outer, (float)shadowSize))
					ctx.Canvas.DrawPath(path, new SKPaint {Style = SKPaintStyle.Fill, Color = shadowColor.ToSK(), MaskFilter = maskFilter});
			}
			
			ctx.Canvas.DrawPath(path, new SKPaint {Style = SKPaintStyle.Fill, Color = fillColor.ToSK()});
			ctx.Canvas.DrawPath(path, new SKPaint {Style = SKPaintStyle.Stroke, Color = borderColor.ToSK(), StrokeWidth = 1, IsAntialias = true});
		}
	}
}
