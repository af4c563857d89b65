// Stand-in for RhinoCommon's Rhino.Geometry.Plane (orthonormal frame: origin, X, Y, Z axes).
using System;

namespace Rhino.Geometry
{
    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;

        /// <summary>X axis along xDirection, Y axis in the plane of the two vectors, Z = X × Y.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            var x = xDirection; x.Unitize();
            var z = Vector3d.CrossProduct(x, yDirection); z.Unitize();
            var y = Vector3d.CrossProduct(z, x); y.Unitize();
            XAxis = x; YAxis = y; ZAxis = z;
        }
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            var z = normal; z.Unitize();
            var x = new Vector3d(); x.PerpendicularTo(z);
            // prefer the world X axis for normals along Z, so a horizontal plane matches WorldXY orientation
            if (Math.Abs(z.Z) > 0.999999) x = new Vector3d(1, 0, 0);
            x = x - z * (x * z); x.Unitize();
            var y = Vector3d.CrossProduct(z, x); y.Unitize();
            XAxis = x; YAxis = y; ZAxis = z;
        }
        /// <summary>Origin at a, X toward b, Y toward c's side.</summary>
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }

        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };

        public Vector3d Normal => ZAxis;

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        public bool ClosestParameter(Point3d p, out double s, out double t)
        {
            var d = p - Origin; s = d * XAxis; t = d * YAxis; return true;
        }
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        public bool Transform(Transform xf)
        {
            var o = xf * Origin;
            var x = (xf * (Origin + XAxis)) - o;
            var y = (xf * (Origin + YAxis)) - o;
            this = new Plane(o, x, y);
            return true;
        }
    }
}
