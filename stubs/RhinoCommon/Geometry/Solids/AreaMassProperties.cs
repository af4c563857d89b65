// Stand-in for RhinoCommon's Rhino.Geometry.AreaMassProperties: area and area centroid of a closed
// (planar) curve or a brep's planar faces (outer boundary minus holes).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }

        public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, RhinoMath.SqrtEpsilon);
        /// <summary>Null when the curve is not closed or encloses no area.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
            => closedPlanarCurve == null || !closedPlanarCurve.IsClosed ? null : Make(new[] { Polygon(closedPlanarCurve.Points) });
        public static AreaMassProperties Compute(Brep brep)
            => brep == null ? null : Make(brep.FaceList.SelectMany(f => FaceParts(f.Outer, f.Holes)));

        static IEnumerable<(double a, Point3d c)> FaceParts(List<Point3d> outer, List<List<Point3d>> holes)
            => new[] { Polygon(outer) }.Concat(holes.Select(h => { var p = Polygon(h); return (-p.a, p.c); }));

        static AreaMassProperties Make(IEnumerable<(double a, Point3d c)> parts)
        {
            double A = 0; var m = new Vector3d();
            foreach (var (a, c) in parts) { A += a; m += new Vector3d(c) * a; }
            return A > 0 ? new AreaMassProperties(A, new Point3d(m / A)) : null;
        }

        /// <summary>Unsigned area and centroid of a closed polygon (triangle fan, signs taken along the Newell normal).</summary>
        internal static (double a, Point3d c) Polygon(IList<Point3d> p)
        {
            if (p.Count < 3) return (0, Point3d.Origin);
            var o = p[0]; var n = new Vector3d();
            for (int i = 1; i + 1 < p.Count; i++) n += Vector3d.CrossProduct(p[i] - o, p[i + 1] - o);
            if (!n.Unitize()) return (0, o);
            double A = 0; var m = new Vector3d();
            for (int i = 1; i + 1 < p.Count; i++)
            {
                double a = 0.5 * (Vector3d.CrossProduct(p[i] - o, p[i + 1] - o) * n);
                A += a; m += (new Vector3d(o) + new Vector3d(p[i]) + new Vector3d(p[i + 1])) * (a / 3);
            }
            return A > 0 ? (A, new Point3d(m / A)) : (0, o);
        }
    }
}
