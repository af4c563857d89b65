// Stand-in for RhinoCommon's Rhino.Geometry.Intersect: Intersection.CurveCurve / CurveSelf, CurveIntersections, IntersectionEvent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    /// <summary>
    /// Finds curve crossings and overlaps by testing each pair of polyline segments whose
    /// tolerance-inflated boxes meet, then merging the results; unlike RhinoCommon, events here
    /// carry no ParameterB, OverlapB or PointB2, and most members are internal.
    /// </summary>
    internal enum IntersectionEventType { Point = 1, Overlap = 2 }

    public class IntersectionEvent
    {
        public bool IsPoint => EventType == IntersectionEventType.Point;
        internal bool IsOverlap => EventType == IntersectionEventType.Overlap;
        internal IntersectionEventType EventType { get; set; } = IntersectionEventType.Point;
        public Point3d PointA { get; internal set; }
        internal Point3d PointA2 { get; set; }
        internal Point3d PointB { get; set; }
        internal double ParameterA { get; set; }
        internal Interval OverlapA { get; set; }
    }

    /// <summary>
    /// RhinoCommon's CurveIntersections also has an indexer; this stub can only be counted and
    /// enumerated.
    /// </summary>
    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        readonly List<IntersectionEvent> events;
        internal CurveIntersections(IEnumerable<IntersectionEvent> e) { events = e.ToList(); }
        public int Count => events.Count;
        public IEnumerator<IntersectionEvent> GetEnumerator() => events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => events.GetEnumerator();
    }

    public static partial class Intersection
    {
        /// <summary>Crossings and overlaps of two curves (segment by segment, in 3-D, within tolerance).
        /// Parameters are length parameters; events are sorted along curve A.</summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            // overlapTolerance is ignored here, so overlaps are decided by tolerance alone,
            // whereas RhinoCommon uses it as the curve-curve overlap tolerance.
            if (curveA == null || curveB == null) return null;
            return new CurveIntersections(Merge(Pairs(curveA, curveB, tolerance, false), tolerance));
        }
        /// <summary>Points where a curve meets itself away from neighbouring segments (a closed curve's seam is
        /// not a crossing). ParameterA is the smaller parameter.</summary>
        public static CurveIntersections CurveSelf(Curve curve, double tolerance)
        {
            if (curve == null) return null;
            return new CurveIntersections(Merge(Pairs(curve, curve, tolerance, true), tolerance));
        }

        internal struct Seg { public Point3d P, Q; public double T0, Len; public BoundingBox Box; }
        internal static List<Seg> Segs(Curve c, double tol)
        {
            var r = new List<Seg>(); double acc = 0; var pts = c.Points;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double l = pts[i].DistanceTo(pts[i + 1]);
                if (l <= 0) continue; // repeated points make no segment (and no false neighbours)
                var b = new BoundingBox(new[] { pts[i], pts[i + 1] }); b.Inflate(tol);
                r.Add(new Seg { P = pts[i], Q = pts[i + 1], T0 = acc, Len = l, Box = b });
                acc += l;
            }
            return r;
        }
        static bool Overlaps(BoundingBox a, BoundingBox b) =>
            a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;

        static List<IntersectionEvent> Pairs(Curve a, Curve b, double tol, bool self)
        {
            var sa = Segs(a, tol); var sb = self ? sa : Segs(b, tol);
            var ev = new List<IntersectionEvent>();
            bool closed = self && a.IsClosed;
            double L = a.GetLength();
            for (int i = 0; i < sa.Count; i++)
            {
                for (int j = self ? i + 1 : 0; j < sb.Count; j++)
                {
                    // on one curve, pieces that follow each other within 2·tol (also across a closed seam) do not cross
                    if (self && (sb[j].T0 - (sa[i].T0 + sa[i].Len) <= 2 * tol || (closed && L - (sb[j].T0 + sb[j].Len) + sa[i].T0 <= 2 * tol))) continue;
                    if (!Overlaps(sa[i].Box, sb[j].Box)) continue;
                    SegSeg(sa[i], sb[j], tol, ev);
                }
            }
            return ev;
        }

        static void SegSeg(Seg s1, Seg s2, double tol, List<IntersectionEvent> ev)
        {
            var d1 = s1.Q - s1.P; var d2 = s2.Q - s2.P; var r = s1.P - s2.P;
            double a = d1 * d1, e = d2 * d2, f = d2 * r, c = d1 * r, b = d1 * d2, den = a * e - b * b;
            if (den <= 1e-10 * a * e)
            {
                // parallel: overlap along segment 1
                double u0 = ((s2.P - s1.P) * d1) / a, u1 = ((s2.Q - s1.P) * d1) / a;
                var foot = s1.P + d1 * u0;
                if (foot.DistanceTo(s2.P) > tol) return;
                double lo = Math.Max(0, Math.Min(u0, u1)), hi = Math.Min(1, Math.Max(u0, u1));
                if (hi < lo - tol / s1.Len) return;
                if ((hi - lo) * s1.Len <= tol)
                {
                    double u = Math.Max(0, Math.Min(1, 0.5 * (lo + hi)));
                    Add(ev, s1, s2, u, ProjectParam(s2, s1.P + d1 * u));
                    return;
                }
                double v0 = ProjectParam(s2, s1.P + d1 * lo);
                ev.Add(new IntersectionEvent
                {
                    EventType = IntersectionEventType.Overlap,
                    PointA = s1.P + d1 * lo, PointA2 = s1.P + d1 * hi,
                    PointB = s2.P + d2 * v0,
                    ParameterA = s1.T0 + lo * s1.Len,
                    OverlapA = new Interval(s1.T0 + lo * s1.Len, s1.T0 + hi * s1.Len),
                });
                return;
            }
            double s = RhinoMath.Clamp01((b * f - c * e) / den);
            double t = (b * s + f) / e;
            if (t < 0) { t = 0; s = RhinoMath.Clamp01(-c / a); }
            else if (t > 1) { t = 1; s = RhinoMath.Clamp01((b - c) / a); }
            var pa = s1.P + d1 * s; var pb = s2.P + d2 * t;
            if (pa.DistanceTo(pb) <= tol) Add(ev, s1, s2, s, t);
        }
        static double ProjectParam(Seg s, Point3d p) { var d = s.Q - s.P; return RhinoMath.Clamp01(((p - s.P) * d) / (d * d)); }
        static void Add(List<IntersectionEvent> ev, Seg s1, Seg s2, double u, double v)
        {
            // a point at a segment end is reported once, at the vertex itself
            var pa = u == 0 ? s1.P : u == 1 ? s1.Q : s1.P + (s1.Q - s1.P) * u;
            var pb = v == 0 ? s2.P : v == 1 ? s2.Q : s2.P + (s2.Q - s2.P) * v;
            ev.Add(new IntersectionEvent
            {
                PointA = pa, PointA2 = pa, PointB = pb,
                ParameterA = s1.T0 + u * s1.Len,
                OverlapA = new Interval(s1.T0 + u * s1.Len, s1.T0 + u * s1.Len),
            });
        }
        /// <summary>Sorts along A; joins overlaps that touch and drops points repeated at shared vertices
        /// or lying on an overlap.</summary>
        static List<IntersectionEvent> Merge(List<IntersectionEvent> ev, double tol)
        {
            var ov = ev.Where(e => e.IsOverlap).OrderBy(e => e.OverlapA.Min).ToList();
            var merged = new List<IntersectionEvent>();
            foreach (var o in ov)
            {
                var last = merged.Count > 0 ? merged[merged.Count - 1] : null;
                if (last != null && o.OverlapA.Min <= last.OverlapA.Max + tol && o.PointA.DistanceTo(last.PointA2) <= tol)
                {
                    last.OverlapA = new Interval(last.OverlapA.T0, o.OverlapA.T1);
                    last.PointA2 = o.PointA2;
                }
                else merged.Add(o);
            }
            foreach (var p in ev.Where(e => e.IsPoint).OrderBy(e => e.ParameterA))
            {
                if (merged.Any(m => m.IsOverlap && p.ParameterA >= m.OverlapA.Min - tol && p.ParameterA <= m.OverlapA.Max + tol)) continue;
                if (merged.Any(m => m.IsPoint && m.PointA.DistanceTo(p.PointA) <= tol && m.PointB.DistanceTo(p.PointB) <= tol)) continue;
                merged.Add(p);
            }
            return merged.OrderBy(e => e.ParameterA).ToList();
        }
    }
}
