using System;
using System.Globalization;
using SkiaSharp;

namespace GuiKit
{
	/// <summary>
	/// A 32-bit colour stored as 0xAARRGGBB. It is also a drawable that fills its rectangle.
	/// </summary>
	public struct Color : IColor, IEquatable<Color>
	{
		public uint Value;

		public Color(uint argb)
		{
			Value = argb;
		}

		static uint Pack(byte a, byte r, byte g, byte b)
		{
			return ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
		}

		/// <summary>
		/// Components from 0 to 1.
		/// </summary>
		public Color(float r, float g, float b, float a = 1f)
			: this(Pack(ToByte(a), ToByte(r), ToByte(g), ToByte(b)))
		{
		}

		/// <summary>
		/// The same colour with its alpha replaced (0 to 1).
		/// </summary>
		public Color(Color color, float alpha)
			: this(Pack(ToByte(alpha), color.R, color.G, color.B))
		{
		}

		public Color(Color color, byte alpha)
			: this(Pack(alpha, color.R, color.G, color.B))
		{
		}

		static byte ToByte(double v)
		{
			return (byte)Math.Round(Math.Clamp(v, 0.0, 1.0) * 255.0);
		}

		public byte A => (byte)(Value >> 24);
		public byte R => (byte)(Value >> 16);
		public byte G => (byte)(Value >> 8);
		public byte B => (byte)Value;

		/// <summary>
		/// From 0xAABBGGRR (Win32 COLORREF order with alpha on top).
		/// </summary>
		public static Color FromABGR(uint abgr)
		{
			return new Color(Pack((byte)(abgr >> 24), (byte)abgr, (byte)(abgr >> 8), (byte)(abgr >> 16)));
		}

		public Color WithAlpha(float alpha) => new Color(this, alpha);

		/// <summary>
		/// Draws <paramref name="top"/> over <paramref name="bottom"/> (source-over).
		/// </summary>
		public static Color Blend(Color bottom, Color top)
		{
			double ta = top.A / 255.0;
			double ba = bottom.A / 255.0;
			double oa = ta + ba * (1 - ta);
			if (oa <= 0)
				return new Color(0u);
			Func<byte, byte, byte> mix = (t, b) => (byte)Math.Round((t * ta + b * ba * (1 - ta)) / oa);
			return new Color(Pack((byte)Math.Round(oa * 255), mix(top.R, bottom.R), mix(top.G, bottom.G), mix(top.B, bottom.B)));
		}

		/// <summary>
		/// Reads "#RGB", "#ARGB", "#RRGGBB", "#AARRGGBB" (the # and a 0x prefix are optional),
		/// or a colour name of this struct.
		/// </summary>
		public static Color Parse(string text)
		{
			if (text == null)
				throw new ArgumentNullException(nameof(text));
			var s = text.Trim();
			var prop = typeof(Color).GetProperty(s, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase);
			if (prop != null && prop.PropertyType == typeof(Color))
				return (Color)prop.GetValue(null);
			if (s.StartsWith("#"))
				s = s.Substring(1);
			else if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				s = s.Substring(2);
			if (s.Length == 3 || s.Length == 4)
			{
				var expanded = "";
				foreach (var c in s)
					expanded += new string(c, 2);
				s = expanded;
			}
			uint v = uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			if (s.Length == 6)
				v |= 0xFF000000;
			else if (s.Length != 8)
				throw new FormatException();
			return new Color(v);
		}

		public static Color Clear => new Color(0x00000000u);
		public static Color Black => new Color(0xFF000000u);
		public static Color White => new Color(0xFFFFFFFFu);
		public static Color Gray => new Color(0xFF808080u);
		public static Color DarkGray => new Color(0xFFA9A9A9u);
		public static Color Red => new Color(0xFFFF0000u);
		public static Color Blue => new Color(0xFF0000FFu);
		public static Color Yellow => new Color(0xFFFFFF00u);
		public static Color CornflowerBlue => new Color(0xFF6495EDu);

		public Color GetColor() => this;

		public SKColor ToSK() => new SKColor(Value);

		public static bool operator ==(Color a, Color b) => a.Value == b.Value;
		public static bool operator !=(Color a, Color b) => a.Value != b.Value;
		public bool Equals(Color other) => Value == other.Value;
		public override bool Equals(object obj) => obj is Color c && c.Value == Value;
		public override int GetHashCode() => (int)Value;
		public override string ToString() => "#" + Value.ToString("X8", CultureInfo.InvariantCulture);
	}
}
