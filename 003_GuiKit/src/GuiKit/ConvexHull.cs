using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace GuiKit
{
	/// <summary>
	/// Graham scan over a point set. Returns points in scan order, starting at the lowest point.
	/// Sets of two or fewer points, and sets whose points all lie on rays of fewer than two
	/// distinct angles, come back without a full hull.
	/// </summary>
	public static class ConvexHull
	{
        enum AngleKind
        {
            Collinear = 0,
            LeftTurn = 1,
            RightTurn = 2
        }

        // Following the de Berg reference.
        public static List<Vector> Calculate (IEnumerable<Vector> pointsIn)
        {
            var pc = pointsIn.ToList ();
            // Zero, one or two points are returned as they are, already a trivial hull.
            if (pc.Count <= 2) {
                return pc;
            }

            // Sort the set of points by increasing ordinates. Store the position of
            // the first point that has the minimum y-coordinate in Leftmost. Swap the
            // values of pointsData(Leftmost) and pointsData(0).
            int Leftmost = 0;
            var lowest = pc [0];
            for (int i = 1; i < pc.Count; ++i) {
                var point = pc [i];
                // Ties on Y go to the smaller X, so the start point is unique and is surely a hull
                // vertex.
                if (point.Y < lowest.Y || point.Y == lowest.Y && point.X < lowest.X) {
                    Leftmost = i;
                    lowest = point;
                }
            }

            // Only the anchor moves to index 0. The rest are reordered by the angular sort next.
            if (Leftmost != 0) {
                pc [Leftmost] = pc [0];
                pc [0] = lowest;
            }

            // Sort pointsData starting with the second point by increasing angle
            // around pointsData(0). For the points with equal angles, only keep the
            // farthest one.
            pc.Sort (1, pc.Count - 1, new PolarAngleComparer (pc [0]));

            // Filter the points, keeping the last (farthest) of all the points with
            // the same angle around pointsData(0).

            // The idea here is:
            // We have sorted the input by angle, increasing.
            // Starting from the first point, find how many points have the same angle.
            // Keep the farthest one from the start point.
            // Then move on to the next angle.
            int j = 1;
            for (int i = 1; i < pc.Count; ++i) {
                // Within a run of equal angles the comparer sorts nearer points first, so the last
                // point of the run is the farthest. It overwrites the earlier ones at index j.
                while (i < pc.Count - 1 && Orientation (pc [0], pc [i], pc [i + 1]) == 0) {
                    ++i;
                }
                pc [j] = pc [i];
                ++j;
            }

            // With fewer than three distinct angles no polygon exists. The anchor and up to one
            // farthest point are returned.
            if (j < 3) {
                return pc.Take (j).ToList ();
            }

            // Create a stack of points
            var stack = new List<Vector> ();
            stack.Add (pc [0]);
            stack.Add (pc [1]);
            stack.Add (pc [2]);

            for (int i = 3; i < j; ++i) {
                // Points that do not make a right turn are popped. Collinear points are popped
                // too, so the hull keeps only its corners. The anchor and pc[1] are never popped,
                // because the farthest point at each extreme angle is a hull vertex.
                while (Orientation (stack [stack.Count - 2], stack [stack.Count - 1], pc [i]) != AngleKind.RightTurn) {
                    stack.RemoveAt (stack.Count - 1);
                }
                stack.Add (pc [i]);
            }

            return stack;
        }

        static AngleKind Orientation (Vector p0, Vector p1, Vector p2)
        {
            // The sign of the cross product gives the turn direction. Example: p0=(0,0), p1=(1,0),
            // p2=(1,1) gives 0*0 - 1*1 = -1, a RightTurn under this sign convention.
            var cross = (p1.Y - p0.Y) * (p2.X - p1.X) - (p1.X - p0.X) * (p2.Y - p1.Y);

            // The test is exact, so floating-point noise can make nearly collinear points count as
            // a turn.
            if (cross == 0) {
                return AngleKind.Collinear;
            }

            if (cross > 0) {
                return AngleKind.LeftTurn;
            }

            return AngleKind.RightTurn;
        }

        /// <summary>
        /// Squared distance is enough for ordering and avoids a square root.
        /// </summary>
        static double SquaredDistance (Vector a, Vector b)
        {
            return (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
        }

        class PolarAngleComparer : IComparer<Vector>
        {
            Vector origin;

            public PolarAngleComparer (Vector p1)
            {
                origin = p1;
            }


            public int Compare (Vector a, Vector b)
            {
                var turn = Orientation (origin, a, b);
                if (turn == AngleKind.Collinear) {
                    // For collinear points the nearer one sorts first, and equal distances compare
                    // as equal. This keeps the farthest point last for the filter above.
                    return SquaredDistance (origin, a).CompareTo (SquaredDistance (origin, b));
                }

                // A left turn from a to b means b sorts before a.
                if (turn == AngleKind.LeftTurn) {
                    return 1;
                }

                return -1;
            }
        }
	}
}
