// Stand-in for RhinoCommon's Rhino.Geometry.Interval and BoundingBox.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>
    /// RhinoCommon's Interval exposes T0 and T1 as properties and adds Length, Mid and ParameterAt;
    /// this stub keeps only public fields and Min/Max.
    /// </summary>
    public struct Interval
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
    }

    public struct BoundingBox
    {
        Point3d min, max;
        public BoundingBox(Point3d min, Point3d max) { this.min = min; this.max = max; }
        public BoundingBox(IEnumerable<Point3d> points) { this = Empty; foreach (var p in points) Union(p); }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public Point3d Min => min;
        public Point3d Max => max;
        public bool IsValid => min.IsValid && max.IsValid && min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z;
        public Point3d Center => new Point3d(0.5 * (min.X + max.X), 0.5 * (min.Y + max.Y), 0.5 * (min.Z + max.Z));
        public Vector3d Diagonal => max - min;
        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { min = p; max = p; return; }
            min = new Point3d(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new Point3d(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }
        public void Union(BoundingBox b) { if (!b.IsValid) return; Union(b.min); Union(b.max); }
        public void Inflate(double d) { if (!IsValid) return; min = new Point3d(min.X - d, min.Y - d, min.Z - d); max = new Point3d(max.X + d, max.Y + d, max.Z + d); }
    }
}
