/*
 * Runs a separating-axis test on two point lists. Every edge of both polygons yields a unit
 * normal, and both polygons are projected onto it; any gap between the projections ends the search
 * with null. Otherwise the normal with the smallest overlap is kept and returned scaled by that
 * signed overlap.
 */
using System;

namespace GuiKit
{
    public static class PolygonCollision
    {
        public static Vector? Calculate(Vector[] pointsA, Vector[] pointsB)
        {
            int i;
            var edge = new Vector();
            double depth = double.MaxValue;
            double probe;
            var translation = Vector.Zero;
            for (i = 0; i < pointsA.Length + pointsB.Length; i++)
            {
                if (i < pointsA.Length)
                    edge = pointsA[(i + 1) % pointsA.Length] - pointsA[i];
                else
                    edge = pointsB[(i - pointsA.Length + 1) % pointsB.Length] - pointsB[i - pointsA.Length];
                if (edge.X < 0)
                    edge = -edge;
                edge.Normalize();
                var normal = new Vector(-edge.Y, edge.X);
                double minA = 0, minB = 0, maxA = 0, maxB = 0;

                ProjectPolygon(normal, pointsA, ref minA, ref maxA);
                ProjectPolygon(normal, pointsB, ref minB, ref maxB);

                probe = IntervalDistance(minA, maxA, minB, maxB);

                if (probe > 0) //no collision found
                    return null;

                if (Math.Abs(probe) < Math.Abs(depth))
                {
                    depth = probe;
                    translation = normal;
                    // Example: if A spans [0,2] and B spans [1,3] on this normal, IntervalDistance
                    // gives -1, and since minA < minB the stored depth becomes 1.
                    if (minA < minB)
                        depth *= -1;
                }
            }
            return translation * depth;
        }
        public static void ProjectPolygon(Vector axis, Vector[] polygon, ref double min, ref double max)
        {
            // Both arrays need at least one point, since polygon[0] seeds min and max before the
            // loop.
            double dotProduct = axis.DotProduct(polygon[0]);
            min = dotProduct;
            max = dotProduct;

            for (int i = 0; i < polygon.Length; i++)
            {
                dotProduct = polygon[i].DotProduct(axis);
                if (dotProduct < min)
                    min = dotProduct;
                else
                if (dotProduct > max)
                    max = dotProduct;
            }
        }
        public static double IntervalDistance(double minA, double maxA, double minB, double maxB)
        {
            // The result is negative when the intervals overlap and positive when there is a gap:
            // [0,1] and [3,4] give 3 - 1 = 2.
            if (minA < minB)
                return minB - maxA;
            else
                return minA - maxB;
        }
    }
}
