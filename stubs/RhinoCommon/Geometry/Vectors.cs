// Stand-in for RhinoCommon's Rhino.RhinoMath and the point/vector structs of Rhino.Geometry
// (Point3d, Point3f, Vector3d).
using System;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10; // 2^-32
        public const double SqrtEpsilon = 1.490116119385000000e-8;
        public const double UnsetValue = -1.23432101234321e+308;
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
        internal static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        internal static double Clamp01(double x) => x < 0 ? 0 : x > 1 ? 1 : x;
        /// <summary>
        /// Every unit other than Meters counts as millimeters here, while RhinoCommon's UnitScale
        /// knows each unit system.
        /// </summary>
        static double MetersPer(UnitSystem u) => u == UnitSystem.Meters ? 1.0 : 0.001;
        public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPer(from) / MetersPer(to);
    }

    /// <summary>
    /// Only two of RhinoCommon's unit systems are declared, and they keep RhinoCommon's numeric
    /// values.
    /// </summary>
    public enum UnitSystem { Millimeters = 2, Meters = 4 }
}

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double DistanceTo(Point3d o) => Math.Sqrt(DistanceToSquared(o));
        public double DistanceToSquared(Point3d o) { double dx = X - o.X, dy = Y - o.Y, dz = Z - o.Z; return dx * dx + dy * dy + dz * dz; }
        public void Transform(Transform xf) { this = xf * this; }
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public bool Equals(Point3d o) => this == o;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
    }

    public struct Point3f
    {
        public float X, Y, Z;
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        public Vector3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsTiny() => IsTiny(RhinoMath.ZeroTolerance);
        public bool IsTiny(double tol) => Math.Abs(X) <= tol && Math.Abs(Y) <= tol && Math.Abs(Z) <= tol;
        public bool Unitize()
        {
            double l = Length;
            if (!(l > 0) || double.IsInfinity(l)) return false;
            X /= l; Y /= l; Z /= l; return true;
        }
        public void Transform(Transform xf)
        {
            double x = xf.M00 * X + xf.M01 * Y + xf.M02 * Z, y = xf.M10 * X + xf.M11 * Y + xf.M12 * Z, z = xf.M20 * X + xf.M21 * Y + xf.M22 * Z;
            X = x; Y = y; Z = z;
        }
        internal bool PerpendicularTo(Vector3d v)
        {
            // a vector perpendicular to v (not unitized)
            double ax = Math.Abs(v.X), ay = Math.Abs(v.Y), az = Math.Abs(v.Z);
            if (ax <= ay && ax <= az) this = new Vector3d(0, -v.Z, v.Y);
            else if (ay <= az) this = new Vector3d(-v.Z, 0, v.X);
            else this = new Vector3d(-v.Y, v.X, 0);
            return !IsZero;
        }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double l = a.Length * b.Length; if (!(l > 0)) return RhinoMath.UnsetValue;
            double c = Math.Max(-1.0, Math.Min(1.0, (a * b) / l));
            return Math.Acos(c);
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.X / t, a.Y / t, a.Z / t);
    }

}
