using System;

namespace GuiKit
{
	public static class SnapExtensions
	{
		/// <summary>
		/// Rounds a logical value to the nearest whole device pixel at the given scale.
		/// </summary>
		public static double Snap(this double value, double scale)
		{
			if (scale <= 0)
				return value;
			return Math.Round(value * scale) / scale;
		}
	}
}
