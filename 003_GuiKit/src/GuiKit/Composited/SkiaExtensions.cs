using SkiaSharp;

namespace GuiKit.Composited
{
	/// <summary>
	/// GuiKit-to-SkiaSharp conversions in static form.
	/// </summary>
	public static class SkiaExtensions
	{
		public static SKColor ToSK(this Color color) => color.ToSK();
	}
}
