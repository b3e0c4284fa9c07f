/*
 * A point or offset made of two doubles. It provides arithmetic, adding or subtracting a Size by
 * its width and height, exact component-wise equality, and conversion to Size and to SkiaSharp's
 * float SKPoint. The fields are mutable, so Normalize changes whichever copy of the struct it is
 * called on.
 */
using System;
using SkiaSharp;

namespace GuiKit
{
	/// <summary>
	/// A point or displacement in logical units.
	/// </summary>
	public struct Vector : IEquatable<Vector>
	{
		public double X;
		public double Y;

		public Vector(double x, double y)
		{
			X = x;
			Y = y;
		}

		public static readonly Vector Zero = new Vector(0, 0);

		public double Length => Math.Sqrt(X * X + Y * Y);

		/// <summary>
		/// Scales this vector in place to length 1 (a zero vector stays zero).
		/// </summary>
		public void Normalize()
		{
			var len = Length;
			// Skipping the zero vector avoids 0/0, which would set both components to NaN. For
			// example, (3,4) has length 5 and becomes (0.6,0.8).
			if (len != 0)
			{
				X /= len;
				Y /= len;
			}
		}

		public double DotProduct(Vector other) => X * other.X + Y * other.Y;

		/// <summary>
		/// Applies the double Snap extension to each component, using the same scale for both.
		/// </summary>
		public Vector Snap(double scale) => new Vector(X.Snap(scale), Y.Snap(scale));

		public static Vector operator +(Vector a, Vector b) => new Vector(a.X + b.X, a.Y + b.Y);
		public static Vector operator -(Vector a, Vector b) => new Vector(a.X - b.X, a.Y - b.Y);
		public static Vector operator +(Vector a, Size b) => new Vector(a.X + b.Width, a.Y + b.Height);
		public static Vector operator -(Vector a, Size b) => new Vector(a.X - b.Width, a.Y - b.Height);
		public static Vector operator -(Vector a) => new Vector(-a.X, -a.Y);
		public static Vector operator *(Vector a, double s) => new Vector(a.X * s, a.Y * s);
		public static Vector operator *(double s, Vector a) => new Vector(a.X * s, a.Y * s);
		public static Vector operator /(Vector a, double s) => new Vector(a.X / s, a.Y / s);
		public static bool operator ==(Vector a, Vector b) => a.X == b.X && a.Y == b.Y;
		public static bool operator !=(Vector a, Vector b) => !(a == b);

		public Size ToSize() => new Size(X, Y);

		/// <summary>
		/// Each component is narrowed to float, so large or very precise values are rounded.
		/// </summary>
		public SKPoint ToSK() => new SKPoint((float)X, (float)Y);

		public bool Equals(Vector other) => this == other;
		public override bool Equals(object obj) => obj is Vector v && this == v;
		public override int GetHashCode() => HashCode.Combine(X, Y);
		public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0},{1})", X, Y);
	}
}
