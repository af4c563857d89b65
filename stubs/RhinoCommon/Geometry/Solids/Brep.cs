// Stand-in for RhinoCommon's Rhino.Geometry.Surface, Brep, BrepFace, BrepLoop and
// Rhino.Geometry.Collections.BrepFaceList. A surface is a polyline profile extruded along a vector
// (u = length along the profile, v = length along the vector). A brep is a list of planar faces, each a
// closed outer polyline with optional closed hole polylines (first point repeated at the end).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class Surface
    {
        internal List<Point3d> Profile;
        internal Vector3d Dir;
        internal Surface(IEnumerable<Point3d> profile, Vector3d dir) { Profile = profile.ToList(); Dir = dir; }

        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
            => profile == null || profile.Points.Count < 2 || direction.IsTiny() ? null : new Surface(profile.Points, direction);

        Vector3d Unit { get { var d = Dir; d.Unitize(); return d; } }
        public Point3d PointAt(double u, double v) => new PolylineCurve(Profile).PointAt(u) + Unit * v;

        /// <summary>Side quads: corner a, profile edge e, start length u0 of the edge.</summary>
        internal IEnumerable<(Point3d a, Vector3d e, double u0)> Quads()
        {
            double u = 0;
            for (int i = 0; i + 1 < Profile.Count; i++)
            {
                var e = Profile[i + 1] - Profile[i];
                if (e.Length > 0) yield return (Profile[i], e, u);
                u += e.Length;
            }
        }

        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            u = v = 0; double best = double.MaxValue;
            foreach (var (a, e, u0) in Quads())
            {
                var (s, t) = new QuadFrame(a, e, Dir).Closest(testPoint);
                double dist = (a + e * s + Dir * t).DistanceTo(testPoint);
                if (dist < best) { best = dist; u = u0 + s * e.Length; v = t * Dir.Length; }
            }
            return best < double.MaxValue;
        }

        public Brep ToBrep()
        {
            var b = new Brep();
            foreach (var (a, e, _) in Quads()) b.AddFace(new[] { a, a + e, a + e + Dir, a + Dir, a });
            return b.FaceList.Count > 0 ? b : null;
        }
    }

    /// <summary>A side quad a + s e + t d (s, t in [0,1]) with the products of e and d computed once.</summary>
    internal struct QuadFrame
    {
        public readonly Point3d A; public readonly Vector3d E, D;
        readonly double ee, ed, dd, det;
        public QuadFrame(Point3d a, Vector3d e, Vector3d d) { A = a; E = e; D = d; ee = e * e; ed = e * d; dd = d * d; det = ee * dd - ed * ed; }
        /// <summary>(s,t) with s e + t d nearest to r (the 2x2 normal equations).</summary>
        public (double s, double t) Coords(Vector3d r)
        {
            double er = E * r, dr = D * r;
            return ((er * dd - dr * ed) / det, (dr * ee - er * ed) / det);
        }
        /// <summary>(s,t) in [0,1]^2 minimising |a + s e + t d - p|.</summary>
        public (double, double) Closest(Point3d p)
        {
            var r = p - A;
            if (det > 1e-12 * ee * dd)
            {
                var (s, t) = Coords(r);
                if (s >= 0 && s <= 1 && t >= 0 && t <= 1) return (s, t);
            }
            double er = E * r, dr = D * r;
            var cands = new[] { (0.0, RhinoMath.Clamp01(dr / dd)), (1.0, RhinoMath.Clamp01((dr - ed) / dd)), (RhinoMath.Clamp01(er / ee), 0.0), (RhinoMath.Clamp01((er - ed) / ee), 1.0) };
            Point3d a = A; Vector3d e = E, d = D;
            return cands.OrderBy(c => (a + e * c.Item1 + d * c.Item2).DistanceToSquared(p)).First();
        }
    }

    public class BrepLoop
    {
        internal List<Point3d> Points;
        internal BrepLoop(List<Point3d> pts) { Points = pts; }
        public Curve To3dCurve() => new PolylineCurve(Points);
    }

    public class BrepFace
    {
        internal List<Point3d> Outer;
        internal List<List<Point3d>> Holes = new List<List<Point3d>>();
        internal BrepFace(IEnumerable<Point3d> outer, IEnumerable<IEnumerable<Point3d>> holes)
        {
            Outer = Closed(outer);
            if (holes != null) Holes = holes.Select(Closed).ToList();
        }
        static List<Point3d> Closed(IEnumerable<Point3d> pts)
        {
            var l = pts.ToList();
            if (l.Count > 2 && l[0].DistanceTo(l[l.Count - 1]) > Curve.CloseEps) l.Add(l[0]);
            return l;
        }
        internal IEnumerable<List<Point3d>> AllLoops => new[] { Outer }.Concat(Holes);
        public BrepLoop OuterLoop => new BrepLoop(Outer);
        public IEnumerable<BrepLoop> Loops => AllLoops.Select(l => new BrepLoop(l));
        public bool IsPlanar() => new PolylineCurve(AllLoops.SelectMany(l => l)).TryGetPlane(out _, RhinoMath.ZeroTolerance);
        internal BrepFace Copy() => new BrepFace(Outer, Holes);
    }

    public class Brep : GeometryBase
    {
        internal readonly List<BrepFace> FaceList = new List<BrepFace>();
        public Brep() { }
        public BrepFaceList Faces => new BrepFaceList(FaceList);

        /// <summary>Adds a planar face (outer boundary and holes as point lists; closing repeat optional).</summary>
        internal BrepFace AddFace(IEnumerable<Point3d> outer, IEnumerable<IEnumerable<Point3d>> holes = null)
        {
            var f = new BrepFace(outer, holes); FaceList.Add(f); return f;
        }

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);
        /// <summary>One single-face brep per planar region: outer curves with the curves directly inside them as holes.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var res = Regions(ClosedLoops(inputLoops), tolerance).Select(r => { var b = new Brep(); b.AddFace(r.outer, r.holes); return b; }).ToArray();
            return res.Length > 0 ? res : null;
        }

        /// <summary>The point lists of the closed curves (null entries skipped).</summary>
        internal static IEnumerable<List<Point3d>> ClosedLoops(IEnumerable<Curve> curves)
            => curves.Where(c => c != null && c.IsClosed).Select(c => c.Points.ToList());

        /// <summary>Groups closed planar loops into regions: a loop inside an even number of others is an outer
        /// boundary; the loops one level deeper inside it are its holes.</summary>
        internal static List<(List<Point3d> outer, List<List<Point3d>> holes)> Regions(IEnumerable<List<Point3d>> loops, double tol)
        {
            tol = Math.Max(tol, 1e-9);
            var ls = new List<(List<Point3d> pts, Plane pl, List<P2> uv)>(); // uv: the loop in its own plane
            foreach (var l in loops)
                if (l.Count >= 4 && new PolylineCurve(l).TryGetPlane(out var pl, tol)) ls.Add((l, pl, Geo2.ToUV(l, pl)));
            bool Inside(int i, int j) // loop i inside loop j
            {
                if (i == j || ls[i].pts.Any(p => Math.Abs(ls[j].pl.DistanceTo(p)) > tol)) return false;
                bool any = false;
                foreach (var p in ls[i].pts)
                {
                    ls[j].pl.ClosestParameter(p, out double x, out double y);
                    var c = Geo2.Containment(ls[j].uv, x, y, tol);
                    if (c == PointContainment.Outside) return false;
                    if (c == PointContainment.Inside) any = true;
                }
                return any;
            }
            var parents = Enumerable.Range(0, ls.Count).Select(i => Enumerable.Range(0, ls.Count).Where(j => Inside(i, j)).ToList()).ToList();
            var res = new List<(List<Point3d>, List<List<Point3d>>)>();
            for (int i = 0; i < ls.Count; i++)
            {
                if (parents[i].Count % 2 != 0) continue;
                var holes = Enumerable.Range(0, ls.Count).Where(k => parents[k].Count == parents[i].Count + 1 && parents[k].Contains(i)).Select(k => ls[k].pts).ToList();
                res.Add((ls[i].pts, holes));
            }
            return res;
        }

        public Brep DuplicateBrep() { var b = new Brep(); b.FaceList.AddRange(FaceList.Select(f => f.Copy())); return b; }
        public override GeometryBase Duplicate() => DuplicateBrep();
        public override bool Transform(Transform xform)
        {
            foreach (var l in FaceList.SelectMany(f => f.AllLoops)) for (int i = 0; i < l.Count; i++) l[i] = xform * l[i];
            return true;
        }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(FaceList.SelectMany(f => f.Outer));
        public override bool IsValid => FaceList.Count > 0;
        public bool IsSolid => FaceList.Count > 0 && NakedEdges(RhinoMath.SqrtEpsilon).Count == 0;

        /// <summary>Face loop segments used by no other loop (matched end to end within tolerance).</summary>
        internal List<(Point3d a, Point3d b)> NakedEdges(double tol)
        {
            var segs = new List<(Point3d a, Point3d b, int loop)>(); int li = 0;
            foreach (var l in FaceList.SelectMany(f => f.AllLoops))
            {
                for (int i = 0; i + 1 < l.Count; i++) if (l[i].DistanceTo(l[i + 1]) > tol) segs.Add((l[i], l[i + 1], li));
                li++;
            }
            bool Same(Point3d p, Point3d q) => p.DistanceTo(q) <= tol;
            return segs.Where(s => !segs.Any(o => o.loop != s.loop && ((Same(s.a, o.a) && Same(s.b, o.b)) || (Same(s.a, o.b) && Same(s.b, o.a)))))
                       .Select(s => (s.a, s.b)).ToList();
        }

        /// <summary>Chains the naked edges into closed loops and adds a planar face over each planar one.
        /// Returns the capped copy, or null when nothing could be capped.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            double tol = Math.Max(tolerance, 1e-9);
            var edges = NakedEdges(tol); var loops = new List<List<Point3d>>();
            while (edges.Count > 0)
            {
                var loop = new List<Point3d> { edges[0].a, edges[0].b }; edges.RemoveAt(0);
                while (loop[0].DistanceTo(loop[loop.Count - 1]) > tol)
                {
                    var end = loop[loop.Count - 1];
                    int k = edges.FindIndex(e => e.a.DistanceTo(end) <= tol || e.b.DistanceTo(end) <= tol);
                    if (k < 0) break;
                    loop.Add(edges[k].a.DistanceTo(end) <= tol ? edges[k].b : edges[k].a); edges.RemoveAt(k);
                }
                if (loop.Count >= 4 && loop[0].DistanceTo(loop[loop.Count - 1]) <= tol) { loop[loop.Count - 1] = loop[0]; loops.Add(loop); }
            }
            var regions = Regions(loops, tol);
            if (regions.Count == 0) return null;
            var b = DuplicateBrep();
            foreach (var r in regions) b.AddFace(r.outer, r.holes);
            return b;
        }

        /// <summary>The face boundaries as closed polylines (planar faces have no inner isocurves).</summary>
        public Curve[] GetWireframe(int density) => FaceList.SelectMany(f => f.AllLoops).Select(l => (Curve)new PolylineCurve(l)).ToArray();
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly List<BrepFace> faces;
        internal BrepFaceList(List<BrepFace> f) { faces = f; }
        public int Count => faces.Count;
        public BrepFace this[int index] => faces[index];
        public IEnumerator<BrepFace> GetEnumerator() => faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => faces.GetEnumerator();
    }
}
