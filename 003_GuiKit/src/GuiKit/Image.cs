using System;
using System.Collections.Generic;
using System.IO;

namespace GuiKit
{
	/// <summary>
	/// A named image resource that may come in several resolutions ("name.png" for scale 1,
	/// "name@2x.png" for scale 2...). Bitmaps load on first use through
	/// <see cref="ResourceManager"/>; a resource that cannot be found or decoded gives an empty
	/// 1x1 bitmap rather than an error.
	/// </summary>
	public class Image
	{
		static readonly int[] Scales = { 1, 2, 3, 4 };

		readonly string name;
		readonly Func<Bitmap, Bitmap> transform;
		readonly Dictionary<int, Bitmap> bitmaps = new Dictionary<int, Bitmap>();
		readonly Dictionary<int, bool> exists = new Dictionary<int, bool>();

		public Image(string name)
			: this(name, null)
		{
		}

		public Image(Bitmap bitmap)
		{
			bitmaps[(int)Math.Max(1, Math.Round(bitmap.Scale))] = bitmap;
			exists[(int)Math.Max(1, Math.Round(bitmap.Scale))] = true;
		}

		Image(string name, Func<Bitmap, Bitmap> transform)
		{
			this.name = name;
			this.transform = transform;
		}

		public string Name => name;

		/// <summary>
		/// The size in points of the scale 1 variant (or of the lowest one there is).
		/// </summary>
		public Size PointSize => GetBitmap(1).PointSize;

		/// <summary>
		/// The variant that best suits the given device scale: the smallest variant at or above
		/// it, else the largest below it.
		/// </summary>
		public Bitmap GetBitmap(double scale)
		{
			lock (bitmaps)
			{
				int best = -1;
				foreach (var s in Scales)
				{
					if (!HasVariant(s))
						continue;
					best = s;
					if (s >= scale)
						break;
				}
				if (best < 0)
				{
					if (!bitmaps.TryGetValue(0, out var placeholder))
						bitmaps[0] = placeholder = new Bitmap(1, 1, ColorFormat.Platform);
					return placeholder;
				}
				return bitmaps[best];
			}
		}

		bool HasVariant(int scale)
		{
			if (exists.TryGetValue(scale, out var found))
				return found;
			Bitmap bmp = null;
			if (name != null)
			{
				try
				{
					using (var stream = ResourceManager.OpenResourceStream(null, VariantName(name, scale)))
					{
						if (stream != null)
							bmp = new Bitmap(stream, scale);
					}
				}
				catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is UnauthorizedAccessException)
				{
					bmp = null;
				}
				if (bmp != null && transform != null)
				{
					var t = transform(bmp);
					bmp.Dispose();
					bmp = t;
				}
			}
			exists[scale] = bmp != null;
			if (bmp != null)
				bitmaps[scale] = bmp;
			return bmp != null;
		}

		static string VariantName(string name, int scale)
		{
			if (scale == 1)
				return name;
			var ext = Path.GetExtension(name);
			return name.Substring(0, name.Length - ext.Length) + "@" + scale + "x" + ext;
		}

		/// <summary>
		/// The same image with every visible pixel in <paramref name="color"/>.
		/// </summary>
		public Image Recolor(Color color)
		{
			if (name == null)
			{
				var result = new Image((string)null, null);
				lock (bitmaps)
				{
					foreach (var kv in bitmaps)
					{
						result.bitmaps[kv.Key] = kv.Value.Recolor(color);
						result.exists[kv.Key] = true;
					}
				}
				return result;
			}
			var inner = transform;
			return new Image(name, bmp =>
			{
				if (inner == null)
					return bmp.Recolor(color);
				using (var t = inner(bmp))
					return t.Recolor(color);
			});
		}

		public override string ToString() => name ?? base.ToString();
	}
}
