// Stand-in for RhinoCommon's Rhino.Geometry.Curve and its kinds (PolylineCurve, LineCurve, NurbsCurve).
// Every curve is held as a polyline (arcs sampled every half degree); the parameter is the length from the
// curve's start, so Domain = [0, length]. A curve is closed when its last point repeats its first.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class Curve : GeometryBase
    {
        internal List<Point3d> Points = new List<Point3d>();
        internal const double CloseEps = 1e-9;

        internal Curve(IEnumerable<Point3d> pts) { Points = pts.ToList(); }

        public override bool IsValid => Points.Count >= 2 && GetLength() > 0;
        public bool IsClosed => Points.Count >= 4 && Points[0].DistanceTo(Points[Points.Count - 1]) <= CloseEps;
        public Interval Domain => new Interval(0, GetLength());
        public Point3d PointAtStart => Points.Count > 0 ? Points[0] : Point3d.Unset;
        public Point3d PointAtEnd => Points.Count > 0 ? Points[Points.Count - 1] : Point3d.Unset;

        internal double[] Cumulative()
        {
            var c = new double[Points.Count];
            for (int i = 1; i < Points.Count; i++) c[i] = c[i - 1] + Points[i - 1].DistanceTo(Points[i]);
            return c;
        }
        static double Total(double[] cum) => cum.Length > 0 ? cum[cum.Length - 1] : 0;
        public double GetLength() => Total(Cumulative());

        // segment index and fraction at length parameter t (clamped)
        void Locate(double t, double[] cum, out int seg, out double f)
        {
            int n = Points.Count;
            if (n < 2) { seg = 0; f = 0; return; }
            if (t <= 0) { seg = 0; f = 0; return; }
            if (t >= cum[n - 1]) { seg = n - 2; f = 1; return; }
            int lo = 0, hi = n - 1;
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (cum[m] <= t) lo = m; else hi = m; }
            double len = cum[lo + 1] - cum[lo];
            seg = lo; f = len > 0 ? (t - cum[lo]) / len : 0;
        }
        public Point3d PointAt(double t) => PointAt(t, Cumulative());
        /// <summary>PointAt with the cumulative lengths already built (one Cumulative() per operation).</summary>
        internal Point3d PointAt(double t, double[] cum)
        {
            if (Points.Count == 0) return Point3d.Unset;
            if (Points.Count == 1) return Points[0];
            Locate(t, cum, out int i, out double f);
            return Points[i] + (Points[i + 1] - Points[i]) * f;
        }
        public Point3d PointAtNormalizedLength(double s) { var cum = Cumulative(); return PointAt(s * Total(cum), cum); }
        public bool LengthParameter(double segmentLength, out double t)
        {
            double L = GetLength(); t = segmentLength;
            return Points.Count >= 2 && segmentLength >= -RhinoMath.SqrtEpsilon && segmentLength <= L + RhinoMath.SqrtEpsilon;
        }
        internal Vector3d TangentAt(double t)
        {
            if (Points.Count < 2) return Vector3d.Zero;
            var cum = Cumulative();
            Locate(t, cum, out int i, out double f);
            // skip zero-length segments
            int j = i; while (j < Points.Count - 2 && cum[j + 1] - cum[j] <= 0) j++;
            while (j > 0 && cum[j + 1] - cum[j] <= 0) j--;
            var v = Points[j + 1] - Points[j]; v.Unitize(); return v;
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = 0;
            if (Points.Count == 0) return false;
            double best = double.MaxValue, acc = 0;
            if (Points.Count == 1) best = Points[0].DistanceTo(testPoint);
            for (int i = 0; i + 1 < Points.Count; i++)
            {
                var ln = new Line(Points[i], Points[i + 1]);
                double f = Math.Max(0, Math.Min(1, ln.ClosestParameter(testPoint)));
                double d = ln.PointAt(f).DistanceTo(testPoint), l = ln.Length;
                if (d < best) { best = d; t = acc + f * l; }
                acc += l;
            }
            return true;
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            points = null;
            if (segmentCount < 1 || Points.Count < 2) return null;
            var cum = Cumulative(); double L = Total(cum);
            var ts = new List<double>();
            for (int i = 0; i <= segmentCount; i++)
            {
                if (!includeEnds && (i == 0 || i == segmentCount)) continue;
                if (IsClosed && i == segmentCount) continue; // a closed curve's end is its start
                ts.Add(L * i / segmentCount);
            }
            points = ts.Select(t => PointAt(t, cum)).ToArray();
            return ts.ToArray();
        }
        public double[] DivideByLength(double segmentLength, bool includeEnds, out Point3d[] points)
        {
            points = null;
            if (!(segmentLength > 0) || Points.Count < 2) return null;
            var cum = Cumulative(); double L = Total(cum);
            if (segmentLength > L + RhinoMath.SqrtEpsilon) return null;
            var ts = new List<double>();
            if (includeEnds) ts.Add(0);
            for (double d = segmentLength; d < L - RhinoMath.SqrtEpsilon * Math.Max(1, L); d += segmentLength) ts.Add(d);
            if (includeEnds && !IsClosed) ts.Add(L);
            points = ts.Select(t => PointAt(t, cum)).ToArray();
            return ts.ToArray();
        }

        /// <summary>Part of the curve from t0 to t1. On a closed curve t0 &gt; t1 wraps through the seam.</summary>
        public Curve Trim(double t0, double t1)
        {
            var cum = Cumulative(); double L = Total(cum);
            if (Points.Count < 2) return null;
            if (t0 > t1 && IsClosed)
            {
                if (t1 <= 0) t1 = L;
                else if (t0 >= L) t0 = 0;
                else
                {
                    var a = SubPoints(t0, L, cum); a.AddRange(SubPoints(0, t1, cum).Skip(1));
                    return MakeLike(a);
                }
            }
            if (t0 > t1) { var x = t0; t0 = t1; t1 = x; }
            t0 = Math.Max(0, t0); t1 = Math.Min(L, t1);
            if (t1 - t0 <= RhinoMath.ZeroTolerance) return null;
            return MakeLike(SubPoints(t0, t1, cum));
        }
        List<Point3d> SubPoints(double t0, double t1, double[] cum)
        {
            var r = new List<Point3d> { PointAt(t0, cum) };
            for (int i = 0; i < Points.Count; i++)
                if (cum[i] > t0 + 1e-12 && cum[i] < t1 - 1e-12 && Points[i].DistanceTo(r[r.Count - 1]) > 0) r.Add(Points[i]);
            var e = PointAt(t1, cum);
            if (e.DistanceTo(r[r.Count - 1]) > 0 || r.Count < 2) r.Add(e);
            return r;
        }
        /// <summary>New curve of the same kind as this one, through pts.</summary>
        internal Curve MakeLike(List<Point3d> pts)
        {
            var c = (Curve)MemberwiseClone(); c.Points = pts; return c;
        }

        /// <summary>Extends an open curve's ends by length along their end directions (every style is
        /// treated as Line; the end point moves, no vertex is added).</summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (IsClosed || Points.Count < 2 || length < 0) return null;
            var p = Points.ToList();
            if ((side & CurveEnd.Start) != 0) p[0] = p[0] - TangentAt(0) * length;
            if ((side & CurveEnd.End) != 0) p[p.Count - 1] = p[p.Count - 1] + TangentAt(GetLength()) * length;
            return MakeLike(p);
        }

        public bool Reverse() { Points.Reverse(); return true; }

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(Points);
            return Points.Count >= 2;
        }

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        /// <summary>Plane holding the curve within tolerance (a straight curve gets the one nearest to
        /// horizontal). The normal points up (+Z side); a horizontal curve's axes are world X and Y.
        /// The origin is the first point.</summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.WorldXY;
            if (Points.Count < 2) return false;
            tolerance = Math.Max(tolerance, RhinoMath.ZeroTolerance * 1000);
            var o = Points[0];
            // Newell normal, falling back to the widest cross product
            var n = new Vector3d();
            for (int i = 0; i < Points.Count; i++)
            {
                var a = Points[i] - o; var b = Points[(i + 1) % Points.Count] - o;
                n += Vector3d.CrossProduct(a, b);
            }
            if (n.IsTiny(1e-12))
            {
                var far = Points.OrderByDescending(p => p.DistanceTo(o)).First() - o;
                foreach (var p in Points)
                {
                    var c = Vector3d.CrossProduct(far, p - o);
                    if (c.Length > n.Length) n = c;
                }
                if (n.Length <= 1e-9 * Math.Max(1, far.SquareLength))
                {
                    // straight: a plane holding the line whose normal is as close to Z as possible
                    if (far.IsTiny(1e-12)) return false;
                    var d = far; d.Unitize();
                    n = Vector3d.ZAxis - d * d.Z;
                    if (n.IsTiny(1e-9)) n = Vector3d.CrossProduct(d, Vector3d.XAxis);
                }
            }
            n.Unitize();
            if (n.Z < 0 || (n.Z == 0 && (n.Y < 0 || (n.Y == 0 && n.X < 0)))) n = -n;
            plane = new Plane(o, n);
            var pl = plane;
            return Points.All(p => Math.Abs(pl.DistanceTo(p)) <= tolerance);
        }

        /// <summary>Point against this closed curve, both projected onto the plane.</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            var poly = Geo2.ToUV(Points, plane);
            plane.ClosestParameter(testPoint, out double x, out double y);
            return Geo2.Containment(poly, x, y, Math.Max(tolerance, 0));
        }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points);
        public override bool Transform(Transform xform) { for (int i = 0; i < Points.Count; i++) Points[i] = xform * Points[i]; return true; }
        public override GeometryBase Duplicate() => DuplicateCurve();
        public virtual Curve DuplicateCurve() => MakeLike(Points.ToList());
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(Points, false);
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Line line) : base(new[] { line.From, line.To }) { }
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
    }

    public class NurbsCurve : Curve
    {
        /// <summary>closed: the first point is repeated at the end when it is not already.</summary>
        internal NurbsCurve(IEnumerable<Point3d> points, bool closed) : base(points)
        {
            if (closed && Points.Count > 2 && !IsClosed) Points.Add(Points[0]);
        }
    }
}
