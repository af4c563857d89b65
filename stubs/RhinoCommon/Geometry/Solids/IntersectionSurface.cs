// Stand-in for RhinoCommon's Intersection.CurveSurface: each polyline segment of the curve against each side
// quad of the extrusion surface. Each crossing, and each segment lying in a quad, gives one event; the events
// carry no details, as MIVENIX only counts them.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        public static CurveIntersections CurveSurface(Curve curve, Surface surface, double tolerance, double overlapTolerance)
        {
            if (curve == null || surface == null) return null;
            double tol = Math.Max(tolerance, 1e-9);
            var ev = new List<IntersectionEvent>();
            // per side quad: its frame, unit normal N and the tolerance as fractions of e and d
            var d = surface.Dir;
            var quads = new List<(QuadFrame q, Vector3d N, double es, double et)>();
            foreach (var (a, e, _) in surface.Quads())
            {
                var N = Vector3d.CrossProduct(e, d);
                if (N.Unitize()) quads.Add((new QuadFrame(a, e, d), N, tol / e.Length, tol / d.Length));
            }
            foreach (var seg in Segs(curve, tol))
            {
                Point3d P = seg.P, Q = seg.Q;
                foreach (var (q, N, es, et) in quads)
                {
                    // plane coordinates (s along e, t along d, n along N) of a point
                    (double s, double t, double n) Loc(Point3d x)
                    {
                        var r = x - q.A; double nn = r * N; r -= N * nn;
                        var (s, t) = q.Coords(r);
                        return (s, t, nn);
                    }
                    var l0 = Loc(P); var l1 = Loc(Q);
                    if (Math.Abs(l0.n) <= tol && Math.Abs(l1.n) <= tol)
                    {
                        // in the quad's plane: clip the segment to the quad (Liang-Barsky in s,t)
                        double lo = 0, hi = 1;
                        bool Clip(double p0, double p1, double min, double max)
                        {
                            double dp = p1 - p0;
                            if (Math.Abs(dp) < 1e-15) return p0 >= min && p0 <= max;
                            double wa = (min - p0) / dp, wb = (max - p0) / dp;
                            lo = Math.Max(lo, Math.Min(wa, wb)); hi = Math.Min(hi, Math.Max(wa, wb));
                            return lo <= hi;
                        }
                        if (Clip(l0.s, l1.s, -es, 1 + es) && Clip(l0.t, l1.t, -et, 1 + et)) ev.Add(new IntersectionEvent());
                        continue;
                    }
                    double wc;
                    if (Math.Abs(l0.n) <= tol) wc = 0;
                    else if (Math.Abs(l1.n) <= tol) wc = 1;
                    else if (Math.Sign(l0.n) != Math.Sign(l1.n)) wc = l0.n / (l0.n - l1.n);
                    else continue;
                    double sc = l0.s + (l1.s - l0.s) * wc, tc = l0.t + (l1.t - l0.t) * wc;
                    if (sc >= -es && sc <= 1 + es && tc >= -et && tc <= 1 + et) ev.Add(new IntersectionEvent());
                }
            }
            return new CurveIntersections(ev);
        }
    }
}
