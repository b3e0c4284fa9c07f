/*
 * Tests whether a closed polygon turns the same way at every vertex, returning 0 for fewer than
 * three points or any sign change in successive edge cross products, and otherwise the first cross
 * product.
 */
namespace GuiKit
{
	public static class Convexity
	{
        public static double Calculate (Vector[] points)
        {
            if (points.Length < 3) {
                return 0;
            }

            double result = 0;
            for (int i = 0; i < points.Length; ++i) {
                var j = (i + 1) % points.Length;
                var k = (i + 2) % points.Length;
                double z = (points [j].X - points [i].X) * (points [k].Y - points [j].Y);
                z -= (points [j].Y - points [i].Y) * (points [k].X - points [j].X);

                if (i == 0) {
                    result = z;
                } else if ((result < 0) != (z < 0)) {
                    return 0;
                }
            }

            return result;
        }
	}
}
