// Internal 2-D helpers for the curve stand-in (no RhinoCommon counterpart): points in a plane's coordinates,
// signed area, containment.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Projects 3-D points onto a plane's X and Y axes and treats them as 2-D polygons. Containment
    /// gives Coincident for a point within tol of an edge between consecutive points, otherwise
    /// Inside or Outside by even-odd ray crossings.
    /// </summary>
    internal struct P2
    {
        public double X, Y;
        public P2(double x, double y) { X = x; Y = y; }
        public static P2 operator +(P2 a, P2 b) => new P2(a.X + b.X, a.Y + b.Y);
        public static P2 operator -(P2 a, P2 b) => new P2(a.X - b.X, a.Y - b.Y);
        public static P2 operator *(P2 a, double t) => new P2(a.X * t, a.Y * t);
        public static double Cross(P2 a, P2 b) => a.X * b.Y - a.Y * b.X;
        public static double Dot(P2 a, P2 b) => a.X * b.X + a.Y * b.Y;
        public double Length => Math.Sqrt(X * X + Y * Y);
        public P2 Unit { get { double l = Length; return l > 0 ? new P2(X / l, Y / l) : this; } }
        public double DistanceTo(P2 o) => (this - o).Length;
    }

    internal static class Geo2
    {
        public static List<P2> ToUV(IEnumerable<Point3d> pts, Plane plane)
            => pts.Select(p => { var d = p - plane.Origin; return new P2(d * plane.XAxis, d * plane.YAxis); }).ToList();

        /// <summary>Signed area (counter-clockwise positive) of a polygon, closed or not.</summary>
        public static double SignedArea(IList<P2> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++) { var q = p[i]; var r = p[(i + 1) % p.Count]; a += q.X * r.Y - r.X * q.Y; }
            return a / 2;
        }
        public static double SegDist(P2 p, P2 a, P2 b)
        {
            var ab = b - a; double l2 = P2.Dot(ab, ab);
            double t = l2 > 0 ? Math.Max(0, Math.Min(1, P2.Dot(p - a, ab) / l2)) : 0;
            return (a + ab * t).DistanceTo(p);
        }
        public static PointContainment Containment(IList<P2> poly, double x, double y, double tol)
        {
            var p = new P2(x, y);
            int n = poly.Count;
            for (int i = 0; i + 1 < n; i++) if (SegDist(p, poly[i], poly[i + 1]) <= tol) return PointContainment.Coincident;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }
    }
}
