// Stand-in for RhinoCommon's Rhino.Geometry value shapes: Line, Polyline, Circle, Arc, Rectangle3d.
using System;
using System.Collections.Generic;
using Rhino.Collections;

namespace Rhino.Geometry
{
    public struct Line
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p)
        {
            var d = Direction; double l2 = d.SquareLength;
            return l2 > 0 ? ((p - From) * d) / l2 : 0;
        }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new[] { From, To }, false);
    }

    public class Polyline : Point3dList
    {
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(this, false);
    }

    public struct Circle
    {
        public Plane Plane;
        public double Radius;
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        /// <summary>Circle parallel to world XY.</summary>
        public Circle(Point3d center, double radius) { Plane = Plane.WorldXY; Plane.Origin = center; Radius = radius; }
        /// <summary>Closed polyline starting on the plane's X axis, counter-clockwise about its normal.</summary>
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(Arc.Sample(Plane, Radius, 0, 2 * Math.PI), true);
    }

    public struct Arc
    {
        public Plane Plane;
        public double Radius;
        public double Angle;
        /// <summary>Arc centred at the plane's origin, starting on its X axis and turning by angle
        /// (counter-clockwise about the normal; a negative angle turns clockwise).</summary>
        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; Angle = angleRadians; }
        /// <summary>As above, with the plane moved to center.</summary>
        public Arc(Plane plane, Point3d center, double radius, double angleRadians) : this(plane, radius, angleRadians) { Plane.Origin = center; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(Sample(Plane, Radius, 0, Angle), false);

        internal const double SampleStep = Math.PI / 360.0; // half a degree
        /// <summary>Points along the arc, at least one every half degree; a full turn repeats its first point.</summary>
        internal static List<Point3d> Sample(Plane plane, double radius, double a0, double a1)
        {
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(a1 - a0) / SampleStep));
            var pts = new List<Point3d>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double a = a0 + (a1 - a0) * i / n;
                pts.Add(plane.PointAt(radius * Math.Cos(a), radius * Math.Sin(a)));
            }
            if (Math.Abs(Math.Abs(a1 - a0) - 2 * Math.PI) < 1e-12) pts[n] = pts[0];
            return pts;
        }
    }

    public struct Rectangle3d
    {
        public Plane Plane;
        Interval x, y;
        /// <summary>Rectangle in plane spanned by the projections of two opposite corners.</summary>
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerC)
        {
            Plane = plane;
            plane.ClosestParameter(cornerA, out double ax, out double ay);
            plane.ClosestParameter(cornerC, out double cx, out double cy);
            x = new Interval(ax, cx); y = new Interval(ay, cy);
        }
        public Point3d Corner(int i) => Plane.PointAt(i == 0 || i == 3 ? x.T0 : x.T1, i < 2 ? y.T0 : y.T1);
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) }, false);
    }
}
