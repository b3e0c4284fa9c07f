/*
 * Clips a subject polygon against each edge of a clipper polygon in turn, passing the vertices
 * kept by one edge to the next pass through two per-thread lists that swap roles. The return value
 * reports whether any edge crossing occurred; a null subject returns false and a null clipper
 * returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GuiKit
{
    public static class PolygonClipper
    {
        /// <summary>
        /// ThreadStatic initializers run only on the first thread, so on other threads these start
        /// null and ClipPolygon allocates them when it finds them null.
        /// </summary>
        [ThreadStatic]
        static List<Vector> polyOut = new List<Vector>();
        [ThreadStatic]
        static List<Vector> polyIn = new List<Vector>();

        public static bool ClipPolygon(Vector[] subject, Vector[] clipper, out Vector[] clipped)
        {
            if (subject == null)
            {
                clipped = null;
                return false;
            }
            if (clipper == null)
            {
                clipped = null;
                return true;
            }
            if (polyIn == null)
                polyIn = new List<Vector>();
            if (polyOut == null)
                polyOut = new List<Vector>();
            polyIn.Clear();
            for (int i = 0; i < subject.Length; i++)
                polyIn.Add(subject[i]);
            Vector p1, p2, s, e;
            bool result = false;
            // Runs clipper.Length + 1 passes; the last pass uses clipper[0] and clipper[1] again,
            // as the first pass did.
            for (int i = 0; i <= clipper.Length; i++)
            {
                p2 = clipper[i % clipper.Length];
                p1 = clipper[(i + 1) % clipper.Length];
                //Swap inputs/ouputs
                var tmp = polyOut;
                polyOut = polyIn;
                polyIn = tmp;
                // polyOut now holds the previous pass's result, which is the subject on the first
                // pass; fewer than three vertices leave no area, so clipped is null.
                polyIn.Clear();
                if (polyOut.Count < 3)
                {
                    clipped = null;
                    return true;
                }

                s = polyOut[polyOut.Count - 1]; // last on the input list
                for (int j = 0; j < polyOut.Count; j++)
                {
                    e = polyOut[j];
                    // With p2=(0,0), p1=(1,0) and e=(0,1) this is 1*1 - 0*0 = 1, so points on or
                    // left of the edge from clipper[i] to clipper[i+1] count as inside.
                    if ((p1.X - p2.X) * (e.Y - p1.Y) - (p1.Y - p2.Y) * (e.X - p1.X) >= 0) // e inside
                    {
                        if ((p1.X - p2.X) * (s.Y - p1.Y) - (p1.Y - p2.Y) * (s.X - p1.X) < 0) // s outside
                        {
                            var intersection = Line.Intersection(s, e, p2, p1);
                            if (intersection != null) polyIn.Add(intersection.Value);
                            result = true;
                        }
                        polyIn.Add(e);
                    }
                    else if ((p1.X - p2.X) * (s.Y - p1.Y) - (p1.Y - p2.Y) * (s.X - p1.X) >= 0) // s inside
                    {
                        var intersection = Line.Intersection(s, e, p2, p1);
                        if (intersection != null)
                            polyIn.Add(intersection.Value);
                        result = true;
                    }
                    s = e;
                }
            }
            clipped = polyIn.ToArray();
            return result;
        }
    }
}
