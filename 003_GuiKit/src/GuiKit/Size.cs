/*
 * Size is a plain width-and-height value with componentwise arithmetic, rounding helpers and
 * conversion to a SkiaSharp SKSize. Equality compares both fields exactly, and the hash combines
 * the same two fields, so equal sizes hash alike.
 */
using System;
using SkiaSharp;

namespace GuiKit
{
	/// <summary>
	/// A width and height in logical units.
	/// </summary>
	public struct Size : IEquatable<Size>
	{
		public double Width;
		public double Height;

		public Size(double width, double height)
		{
			Width = width;
			Height = height;
		}

		public static readonly Size Empty = new Size(0, 0);

		public Size Snap(double scale) => new Size(Width.Snap(scale), Height.Snap(scale));
		/// <summary>
		/// Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
		/// </summary>
		public Size Round() => new Size(Math.Round(Width), Math.Round(Height));

		public static Size operator +(Size a, Size b) => new Size(a.Width + b.Width, a.Height + b.Height);
		public static Size operator -(Size a, Size b) => new Size(a.Width - b.Width, a.Height - b.Height);
		public static Size operator *(Size a, double s) => new Size(a.Width * s, a.Height * s);
		public static Size operator *(double s, Size a) => new Size(a.Width * s, a.Height * s);
		/// <summary>
		/// Dividing by zero gives infinite or NaN dimensions rather than an exception, because the
		/// fields are doubles.
		/// </summary>
		public static Size operator /(Size a, double s) => new Size(a.Width / s, a.Height / s);
		/// <summary>
		/// An exact comparison means a NaN width never equals itself.
		/// </summary>
		public static bool operator ==(Size a, Size b) => a.Width == b.Width && a.Height == b.Height;
		public static bool operator !=(Size a, Size b) => !(a == b);

		public SKSize ToSK() => new SKSize((float)Width, (float)Height);

		public bool Equals(Size other) => this == other;
		public override bool Equals(object obj) => obj is Size s && this == s;
		public override int GetHashCode() => HashCode.Combine(Width, Height);
		public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}x{1}", Width, Height);
	}
}
