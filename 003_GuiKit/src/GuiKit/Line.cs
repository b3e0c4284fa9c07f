using System;

namespace GuiKit
{
	public static class Line
	{
		/// <summary>
		/// Where the line through a1 and a2 meets the line through b1 and b2; null when they are
		/// parallel.
		/// </summary>
		public static Vector? Intersection(Vector a1, Vector a2, Vector b1, Vector b2)
		{
			double dax = a2.X - a1.X, day = a2.Y - a1.Y;
			double dbx = b2.X - b1.X, dby = b2.Y - b1.Y;
			double denom = dax * dby - day * dbx;
			if (Math.Abs(denom) < 1e-12)
				return null;
			double t = ((b1.X - a1.X) * dby - (b1.Y - a1.Y) * dbx) / denom;
			return new Vector(a1.X + t * dax, a1.Y + t * day);
		}
	}
}
