using System;
using System.IO;
using SkiaSharp;

namespace GuiKit
{
	/// <summary>
	/// Pixels in memory (an SKBitmap) with the scale they were made for: a bitmap of 40x40 pixels
	/// at scale 2 is 20x20 points.
	/// </summary>
	public class Bitmap : IDisposable
	{
		SKBitmap bitmap;

		public Bitmap(SKBitmap bitmap, double scale = 1)
		{
			this.bitmap = bitmap ?? throw new ArgumentNullException(nameof(bitmap));
			Scale = scale;
		}

		public Bitmap(int width, int height, ColorFormat format)
			: this(new SKBitmap(new SKImageInfo(width, height, ToSK(format), SKAlphaType.Premul)), 1)
		{
			bitmap.Erase(SKColors.Transparent);
		}

		/// <summary>
		/// Decodes an image file held in a stream (PNG, JPEG, BMP, GIF, WebP...).
		/// </summary>
		public Bitmap(Stream stream, double scale)
			: this(Decode(stream), scale)
		{
		}

		public Bitmap(string filePath, double scale)
		{
			using (var stream = File.OpenRead(filePath))
				bitmap = Decode(stream);
			Scale = scale;
		}

		static SKColorType ToSK(ColorFormat format)
		{
			return SKColorType.Bgra8888;
		}

		static SKBitmap Decode(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			var decoded = SKBitmap.Decode(stream);
			if (decoded == null)
				throw new InvalidDataException("The stream holds no image that can be decoded");
			if (decoded.ColorType == SKColorType.Bgra8888 && decoded.AlphaType == SKAlphaType.Premul)
				return decoded;
			// Converted to the platform layout so that every bitmap uploads and draws the same way.
			var converted = new SKBitmap(new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
			using (var canvas = new SKCanvas(converted))
			{
				canvas.Clear(SKColors.Transparent);
				canvas.DrawBitmap(decoded, 0, 0);
			}
			decoded.Dispose();
			return converted;
		}

		public SKBitmap SKBitmap => bitmap;

		/// <summary>
		/// Device pixels per point.
		/// </summary>
		public double Scale { get; }

		public int Width => bitmap.Width;
		public int Height => bitmap.Height;

		public Size PixelSize => new Size(bitmap.Width, bitmap.Height);
		public Size PointSize => PixelSize / Scale;

		/// <summary>
		/// A surface drawing straight into this bitmap's pixels; dispose it when done.
		/// </summary>
		public SKSurface CreateSurface()
		{
			return SKSurface.Create(bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes);
		}

		/// <summary>
		/// A copy whose visible pixels all take <paramref name="color"/>, keeping each pixel's
		/// coverage (alpha multiplied by the colour's alpha).
		/// </summary>
		public Bitmap Recolor(Color color)
		{
			var result = new SKBitmap(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
			using (var canvas = new SKCanvas(result))
			using (var paint = new SKPaint { ColorFilter = SKColorFilter.CreateBlendMode(color.ToSK(), SKBlendMode.SrcIn) })
			{
				canvas.Clear(SKColors.Transparent);
				canvas.DrawBitmap(bitmap, 0, 0, paint);
			}
			return new Bitmap(result, Scale);
		}

		public void Dispose()
		{
			bitmap?.Dispose();
			bitmap = null;
		}
	}
}
