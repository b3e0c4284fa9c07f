using System;
using SkiaSharp;

namespace GuiKit
{
	/// <summary>
	/// An axis-aligned rectangle in logical units (left/top edge plus size).
	/// </summary>
	public struct Rectangle : IEquatable<Rectangle>
	{
		public double X;
		public double Y;
		public double Width;
		public double Height;

		public Rectangle(double x, double y, double width, double height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public Rectangle(Vector location, Size size)
			: this(location.X, location.Y, size.Width, size.Height)
		{
		}

		public static readonly Rectangle Empty = new Rectangle(0, 0, 0, 0);

		public static Rectangle FromLTRB(double left, double top, double right, double bottom)
		{
			return new Rectangle(left, top, right - left, bottom - top);
		}

		public double Left
		{
			get => X;
			set { Width += X - value; X = value; }
		}

		public double Top
		{
			get => Y;
			set { Height += Y - value; Y = value; }
		}

		public double Right
		{
			get => X + Width;
			set => Width = value - X;
		}

		public double Bottom
		{
			get => Y + Height;
			set => Height = value - Y;
		}

		/// <summary>
		/// Setting it moves the rectangle and keeps its size.
		/// </summary>
		public Vector TopLeft
		{
			get => new Vector(Left, Top);
			set { X = value.X; Y = value.Y; }
		}

		/// <summary>
		/// Setting it moves the right and bottom edges and keeps the left and top ones.
		/// </summary>
		public Vector BottomRight
		{
			get => new Vector(Right, Bottom);
			set { Right = value.X; Bottom = value.Y; }
		}

		public Vector Center => new Vector(X + Width / 2, Y + Height / 2);

		public Size Size
		{
			get => new Size(Width, Height);
			set { Width = value.Width; Height = value.Height; }
		}

		public bool IsEmpty => Width <= 0 || Height <= 0;

		public bool Contains(Vector pt) => Contains(pt.X, pt.Y);

		public bool Contains(double x, double y)
		{
			return x >= Left && x < Right && y >= Top && y < Bottom;
		}

		public bool Contains(Rectangle r)
		{
			return r.Left >= Left && r.Right <= Right && r.Top >= Top && r.Bottom <= Bottom;
		}

		public bool IntersectsWith(Rectangle r)
		{
			return r.Left < Right && r.Right > Left && r.Top < Bottom && r.Bottom > Top;
		}

		/// <summary>
		/// Shrinks this rectangle to its overlap with <paramref name="r"/>; returns false (and
		/// becomes Empty) when they do not overlap.
		/// </summary>
		public bool Intersect(Rectangle r)
		{
			double l = Math.Max(Left, r.Left);
			double t = Math.Max(Top, r.Top);
			double rr = Math.Min(Right, r.Right);
			double b = Math.Min(Bottom, r.Bottom);
			if (rr <= l || b <= t)
			{
				this = Empty;
				return false;
			}
			this = FromLTRB(l, t, rr, b);
			return true;
		}

		/// <summary>
		/// Grows each side by dx/dy (negative values shrink).
		/// </summary>
		public Rectangle Inflate(double dx, double dy)
		{
			return new Rectangle(X - dx, Y - dy, Width + dx * 2, Height + dy * 2);
		}

		public Rectangle Inflate(EdgeInsets e)
		{
			return FromLTRB(Left - e.Left, Top - e.Top, Right + e.Right, Bottom + e.Bottom);
		}

		public Rectangle Deflate(EdgeInsets e)
		{
			return FromLTRB(Left + e.Left, Top + e.Top, Right - e.Right, Bottom - e.Bottom);
		}

		public Rectangle ApplyInsets(EdgeInsets e) => Deflate(e);
		public Rectangle ApplyOutsets(EdgeInsets e) => Inflate(e);

		public Rectangle Offset(double dx, double dy) => new Rectangle(X + dx, Y + dy, Width, Height);
		public Rectangle Offset(Vector v) => Offset(v.X, v.Y);
		public Rectangle Offset(Size s) => Offset(s.Width, s.Height);

		/// <summary>
		/// Rounds the edges (not the size) to device pixels.
		/// </summary>
		public Rectangle Snap(double scale)
		{
			return FromLTRB(Left.Snap(scale), Top.Snap(scale), Right.Snap(scale), Bottom.Snap(scale));
		}

		/// <summary>
		/// The smallest rectangle with whole-number edges that holds this one.
		/// </summary>
		public Rectangle RoundOut()
		{
			return FromLTRB(Math.Floor(Left), Math.Floor(Top), Math.Ceiling(Right), Math.Ceiling(Bottom));
		}

		public Rectangle Scale(double scale) => new Rectangle(X * scale, Y * scale, Width * scale, Height * scale);

		/// <summary>
		/// Places a rectangle of the given size inside this one: an edge flag aligns to that
		/// edge, a center flag centres, both edges of an axis (fill) stretch to this rectangle.
		/// </summary>
		public Rectangle ApplyGravity(Size size, Gravity gravity)
		{
			double x, y, w = size.Width, h = size.Height;
			var hg = gravity & Gravity.HorizontalMask;
			if ((hg & Gravity.FillHorizontal) == Gravity.FillHorizontal)
			{
				x = Left;
				w = Width;
			}
			else if ((hg & Gravity.Left) != 0)
				x = Left;
			else if ((hg & Gravity.Right) != 0)
				x = Right - w;
			else if ((hg & Gravity.CenterHorizontal) != 0)
				x = Left + (Width - w) / 2;
			else
				x = Left;

			var vg = gravity & Gravity.VerticalMask;
			if ((vg & Gravity.FillVertical) == Gravity.FillVertical)
			{
				y = Top;
				h = Height;
			}
			else if ((vg & Gravity.Top) != 0)
				y = Top;
			else if ((vg & Gravity.Bottom) != 0)
				y = Bottom - h;
			else if ((vg & Gravity.CenterVertical) != 0)
				y = Top + (Height - h) / 2;
			else
				y = Top;

			return new Rectangle(x, y, w, h);
		}

		public static Rectangle operator *(Rectangle r, double s) => r.Scale(s);
		public static Rectangle operator /(Rectangle r, double s) => r.Scale(1 / s);
		public static bool operator ==(Rectangle a, Rectangle b) => a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
		public static bool operator !=(Rectangle a, Rectangle b) => !(a == b);

		public SKRect ToSK() => new SKRect((float)Left, (float)Top, (float)Right, (float)Bottom);

		public bool Equals(Rectangle other) => this == other;
		public override bool Equals(object obj) => obj is Rectangle r && this == r;
		public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
		public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0},{1} {2}x{3})", X, Y, Width, Height);
	}
}
