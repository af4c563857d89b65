// Stand-in for RhinoCommon's Intersection.CurveSurface: each polyline segment of the curve against each side
// quad of the extrusion surface. Crossings give point events, segments lying in a quad give overlap events.
// ParameterA is the curve's length parameter.
using System;
using System.Collections.Generic;
using System.Linq;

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
                Point3d P = seg.P, Q = seg.Q; double len = seg.Len, acc = seg.T0;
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
                    void Hit(double w0, double w1) => ev.Add(new IntersectionEvent
                    {
                        EventType = (w1 - w0) * len > tol ? IntersectionEventType.Overlap : IntersectionEventType.Point,
                        PointA = P + (Q - P) * w0,
                        ParameterA = acc + w0 * len,
                        OverlapA = new Interval(acc + w0 * len, acc + w1 * len),
                    });
                    if (Math.Abs(l0.n) <= tol && Math.Abs(l1.n) <= tol)
                    {
                        // in the quad's plane: clip the segment to the quad (Liang-Barsky in s,t)
                        double lo, hi;
                        bool Clip(double p0, double p1, double min, double max)
                        {
                            double dp = p1 - p0;
                            if (Math.Abs(dp) < 1e-15) return p0 >= min && p0 <= max;
                            double wa = (min - p0) / dp, wb = (max - p0) / dp;
                            lo = Math.Max(lo, Math.Min(wa, wb)); hi = Math.Min(hi, Math.Max(wa, wb));
                            return lo <= hi;
                        }
                        bool In(double x, double y) { lo = 0; hi = 1; return Clip(l0.s, l1.s, -x, 1 + x) && Clip(l0.t, l1.t, -y, 1 + y); }
                        if (In(0, 0) || In(es, et))
                        {
                            if ((hi - lo) * len <= tol) lo = hi = 0.5 * (lo + hi);
                            Hit(lo, hi);
                        }
                        continue;
                    }
                    double wc;
                    if (Math.Abs(l0.n) <= tol) wc = 0;
                    else if (Math.Abs(l1.n) <= tol) wc = 1;
                    else if (Math.Sign(l0.n) != Math.Sign(l1.n)) wc = l0.n / (l0.n - l1.n);
                    else continue;
                    double sc = l0.s + (l1.s - l0.s) * wc, tc = l0.t + (l1.t - l0.t) * wc;
                    if (sc >= -es && sc <= 1 + es && tc >= -et && tc <= 1 + et) Hit(wc, wc);
                }
            }
            // sort along the curve; drop points repeated at shared quad edges or segment ends, and points on overlaps
            var res = new List<IntersectionEvent>();
            foreach (var x in ev.OrderBy(x => x.IsPoint).ThenBy(x => x.ParameterA))
            {
                if (x.IsPoint && res.Any(r => r.ParameterA - tol <= x.ParameterA && x.ParameterA <= r.OverlapA.Max + tol && r.PointA.DistanceTo(x.PointA) <= (r.OverlapA.Length + tol))) continue;
                res.Add(x);
            }
            return new CurveIntersections(res.OrderBy(x => x.ParameterA));
        }
    }
}
