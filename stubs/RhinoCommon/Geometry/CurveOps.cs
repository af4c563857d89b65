// Stand-in for RhinoCommon's Curve.Offset, Curve.JoinCurves, Curve.CreateBooleanUnion/Difference: planar work
// on the polylines; the booleans go through Clipper2 on integer coordinates.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public partial class Curve
    {
        /// <summary>Offset in the plane with mitred (sharp) corners, every corner style treated as Sharp.
        /// Sign: a positive distance goes to the RIGHT of the curve's direction seen from the plane's
        /// normal (along tangent × normal), so a counter-clockwise closed curve grows and a clockwise
        /// one shrinks. The result starts at the offset of the input's start (a closed curve keeps its
        /// seam); segments that a large distance turns back are dropped. Points keep their height above the plane.</summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            if (Points.Count < 2) return null;
            bool closed = IsClosed;
            double eps = Math.Max(tolerance * 1e-3, 1e-9);
            // plane coordinates, dropping repeated points
            var uv = new List<P2>(); var w = new List<double>();
            foreach (var p in Points)
            {
                var d = p - plane.Origin; var q = new P2(d * plane.XAxis, d * plane.YAxis);
                if (uv.Count > 0 && uv[uv.Count - 1].DistanceTo(q) <= eps) continue;
                uv.Add(q); w.Add(d * plane.ZAxis);
            }
            if (closed) { uv.RemoveAt(uv.Count - 1); w.RemoveAt(w.Count - 1); if (uv.Count > 0 && uv[0].DistanceTo(uv[uv.Count - 1]) <= eps) { uv.RemoveAt(uv.Count - 1); w.RemoveAt(w.Count - 1); } }
            if (uv.Count < (closed ? 3 : 2)) return null;
            int n = uv.Count, segs = closed ? n : n - 1;
            // offset segment lines
            var idx = Enumerable.Range(0, segs).ToList();
            P2 A(int s) => uv[s] + Right(s) * distance;
            P2 B(int s) => uv[(s + 1) % n] + Right(s) * distance;
            P2 Right(int s) { var t = (uv[(s + 1) % n] - uv[s]).Unit; return new P2(t.Y, -t.X); }
            P2 Dir(int s) => uv[(s + 1) % n] - uv[s];
            // corner between offset segments s1 and s2 (s2 follows s1)
            P2 Corner(int s1, int s2, int vertex)
            {
                var p = A(s1); var r = Dir(s1); var q = A(s2); var s = Dir(s2);
                double den = P2.Cross(r, s);
                if (Math.Abs(den) <= 1e-12 * r.Length * s.Length) return uv[vertex] + Right(s1) * distance;
                double t = P2.Cross(q - p, s) / den;
                return p + r * t;
            }
            List<P2> Build(List<int> ix, out List<int> vtx)
            {
                var res = new List<P2>(); vtx = new List<int>();
                int m = ix.Count;
                if (!closed) { res.Add(A(ix[0])); vtx.Add(ix[0]); }
                for (int k = closed ? 0 : 1; k < m; k++)
                {
                    int s1 = ix[(k - 1 + m) % m], s2 = ix[k];
                    res.Add(Corner(s1, s2, s2)); vtx.Add(s2);
                }
                if (!closed) { res.Add(B(ix[m - 1])); vtx.Add((ix[m - 1] + 1) % n); }
                return res;
            }
            // drop offset segments that turned back (collapsed by a large distance), then rebuild
            List<P2> pts; List<int> vx;
            while (true)
            {
                pts = Build(idx, out vx);
                int m = idx.Count, bad = -1;
                for (int k = 0; k < m && bad < 0; k++)
                {
                    P2 a = pts[k], b = pts[(k + 1) % pts.Count];
                    if (P2.Dot(b - a, Dir(idx[k])) < 0) bad = k;
                }
                if (bad < 0 || m <= (closed ? 3 : 1)) break;
                idx.RemoveAt(bad);
            }
            if (closed && Geo2.SignedArea(pts) * Geo2.SignedArea(uv) <= 0) return null; // shrunk past nothing
            var world = new List<Point3d>();
            for (int k = 0; k < pts.Count; k++) world.Add(plane.PointAt(pts[k].X, pts[k].Y, w[vx[k] % n]));
            if (closed) world.Add(world[0]);
            return new Curve[] { new PolylineCurve(world) };
        }

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);
        /// <summary>Chains curves whose ends meet within joinTolerance (closest match first); with
        /// preserveDirection only an end meets a start, otherwise copies may be reversed. A chain whose
        /// ends meet is closed. Input curves are not changed.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            if (inputCurves == null) return new Curve[0];
            double tol = Math.Max(joinTolerance, RhinoMath.ZeroTolerance);
            var pool = inputCurves.Where(c => c != null && c.Points.Count >= 2).Select(c => c.Points.ToList()).ToList();
            var used = new bool[pool.Count];
            var result = new List<Curve>();
            for (int s = 0; s < pool.Count; s++)
            {
                if (used[s]) continue;
                used[s] = true;
                var chain = pool[s].ToList();
                bool closedAlready = chain.Count >= 3 && chain[0].DistanceTo(chain[chain.Count - 1]) <= CloseEps;
                while (!closedAlready)
                {
                    // best candidate to attach at the end or at the start
                    int bi = -1; bool atEnd = true, rev = false; double bd = double.MaxValue;
                    var head = chain[0]; var tail = chain[chain.Count - 1];
                    for (int i = 0; i < pool.Count; i++)
                    {
                        if (used[i]) continue;
                        var c = pool[i]; var cs = c[0]; var ce = c[c.Count - 1];
                        if (c.Count >= 3 && cs.DistanceTo(ce) <= CloseEps) continue; // closed curves stay alone
                        void Try(double d, bool e, bool r) { if (d <= tol && d < bd) { bd = d; bi = i; atEnd = e; rev = r; } }
                        Try(tail.DistanceTo(cs), true, false);
                        Try(head.DistanceTo(ce), false, false);
                        if (!preserveDirection) { Try(tail.DistanceTo(ce), true, true); Try(head.DistanceTo(cs), false, true); }
                    }
                    if (bi < 0) break;
                    used[bi] = true;
                    var add = pool[bi].ToList(); if (rev) add.Reverse();
                    if (atEnd) chain.AddRange(add.Skip(1));
                    else { add.RemoveAt(add.Count - 1); chain.InsertRange(0, add); }
                }
                if (!closedAlready && chain.Count >= 4 && chain[0].DistanceTo(chain[chain.Count - 1]) <= tol)
                    chain[chain.Count - 1] = chain[0];
                result.Add(new PolylineCurve(chain));
            }
            return result.ToArray();
        }

        // ---- booleans (Clipper2) ----
        static Plane BooleanPlane(IEnumerable<Curve> curves)
        {
            var first = curves.FirstOrDefault(c => c != null && c.IsClosed);
            if (first != null && first.TryGetPlane(out Plane p, 1e9)) return p;
            return Plane.WorldXY;
        }
        static Paths64 ToPaths(IEnumerable<Curve> curves, Plane plane, double scale)
        {
            var r = new Paths64();
            foreach (var c in curves)
            {
                if (c == null || !c.IsClosed) continue;
                var path = new Path64();
                foreach (var q in Geo2.ToUV(c.Points.Take(c.Points.Count - 1), plane))
                    path.Add(new Point64((long)Math.Round(q.X * scale), (long)Math.Round(q.Y * scale)));
                if (!Clipper.IsPositive(path)) path.Reverse(); // every closed curve counts as a region
                r.Add(path);
            }
            return r;
        }
        static Curve[] FromPaths(Paths64 paths, Plane plane, double scale)
        {
            var r = new List<Curve>();
            foreach (var path in paths)
            {
                if (path.Count < 3) continue;
                var pts = path.Select(p => plane.PointAt(p.X / scale, p.Y / scale)).ToList();
                pts.Add(pts[0]);
                r.Add(new PolylineCurve(pts));
            }
            return r.ToArray();
        }
        static double BooleanScale(double tolerance) => Math.Max(10.0, Math.Min(1e6, 100.0 / Math.Max(tolerance, 1e-6)));

        /// <summary>Union of closed planar curves (in the first curve's plane): outer boundaries
        /// counter-clockwise, holes clockwise, disjoint regions all returned.</summary>
        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
        {
            if (curves == null) return null;
            var list = curves.Where(c => c != null).ToList();
            if (list.Count == 0 || list.Any(c => !c.IsClosed)) return null;
            var plane = BooleanPlane(list); double sc = BooleanScale(tolerance);
            return FromPaths(Clipper.Union(ToPaths(list, plane, sc), FillRule.NonZero), plane, sc);
        }
        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance) => CreateBooleanDifference(curveA, new[] { curveB }, tolerance);
        /// <summary>Region of curveA outside the subtractors (returns an empty array when nothing is left).</summary>
        public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance)
        {
            if (curveA == null || !curveA.IsClosed || subtractors == null) return null;
            var subs = subtractors.Where(c => c != null && c.IsClosed).ToList();
            var plane = BooleanPlane(new[] { curveA }); double sc = BooleanScale(tolerance);
            var subj = Clipper.Union(ToPaths(new[] { curveA }, plane, sc), FillRule.NonZero);
            var clip = ToPaths(subs, plane, sc);
            return FromPaths(Clipper.Difference(subj, clip, FillRule.NonZero), plane, sc);
        }
    }
}
