// Stand-in for RhinoCommon's Rhino.Geometry.Transform (4x4 row-major matrix, acting on column points).
using System;

namespace Rhino.Geometry
{
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public Transform(double diagonal) : this() { M00 = M11 = M22 = diagonal; M33 = 1; }
        public static Transform Identity => new Transform(1.0);
        double Get(int r, int c)
        {
            switch (r * 4 + c)
            {
                case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                case 12: return M30; case 13: return M31; case 14: return M32; default: return M33;
            }
        }
        void Set(int r, int c, double v)
        {
            switch (r * 4 + c)
            {
                case 0: M00 = v; break; case 1: M01 = v; break; case 2: M02 = v; break; case 3: M03 = v; break;
                case 4: M10 = v; break; case 5: M11 = v; break; case 6: M12 = v; break; case 7: M13 = v; break;
                case 8: M20 = v; break; case 9: M21 = v; break; case 10: M22 = v; break; case 11: M23 = v; break;
                case 12: M30 = v; break; case 13: M31 = v; break; case 14: M32 = v; break; default: M33 = v; break;
            }
        }

        public static Transform Translation(Vector3d v) { var t = Identity; t.M03 = v.X; t.M13 = v.Y; t.M23 = v.Z; return t; }
        public static Transform Translation(double dx, double dy, double dz) => Translation(new Vector3d(dx, dy, dz));
        /// <summary>Rotation by angle (radians, right hand about axis) about the axis through center.</summary>
        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            var a = axis; if (!a.Unitize()) return Identity;
            double c = Math.Cos(angle), s = Math.Sin(angle), k = 1 - c;
            var t = Identity;
            t.M00 = c + a.X * a.X * k; t.M01 = a.X * a.Y * k - a.Z * s; t.M02 = a.X * a.Z * k + a.Y * s;
            t.M10 = a.Y * a.X * k + a.Z * s; t.M11 = c + a.Y * a.Y * k; t.M12 = a.Y * a.Z * k - a.X * s;
            t.M20 = a.Z * a.X * k - a.Y * s; t.M21 = a.Z * a.Y * k + a.X * s; t.M22 = c + a.Z * a.Z * k;
            var r = new Vector3d(center);
            var rc = r; rc.Transform(t);
            t.M03 = center.X - rc.X; t.M13 = center.Y - rc.Y; t.M23 = center.Z - rc.Z;
            return t;
        }
        /// <summary>Rotation about the world Z axis through center.</summary>
        public static Transform Rotation(double angle, Point3d center) => Rotation(angle, Vector3d.ZAxis, center);
        static Transform FromFrame(Plane p)
        {
            var t = Identity;
            t.M00 = p.XAxis.X; t.M10 = p.XAxis.Y; t.M20 = p.XAxis.Z;
            t.M01 = p.YAxis.X; t.M11 = p.YAxis.Y; t.M21 = p.YAxis.Z;
            t.M02 = p.ZAxis.X; t.M12 = p.ZAxis.Y; t.M22 = p.ZAxis.Z;
            t.M03 = p.Origin.X; t.M13 = p.Origin.Y; t.M23 = p.Origin.Z;
            return t;
        }
        static Transform ToFrame(Plane p)
        {
            var t = Identity;
            t.M00 = p.XAxis.X; t.M01 = p.XAxis.Y; t.M02 = p.XAxis.Z;
            t.M10 = p.YAxis.X; t.M11 = p.YAxis.Y; t.M12 = p.YAxis.Z;
            t.M20 = p.ZAxis.X; t.M21 = p.ZAxis.Y; t.M22 = p.ZAxis.Z;
            var o = new Vector3d(p.Origin);
            t.M03 = -(p.XAxis * o); t.M13 = -(p.YAxis * o); t.M23 = -(p.ZAxis * o);
            return t;
        }
        /// <summary>Maps a point with coordinates (u,v,w) in plane 'from' to the point with the same coordinates in 'to'.</summary>
        public static Transform PlaneToPlane(Plane from, Plane to) => FromFrame(to) * ToFrame(from);
        /// <summary>Maps world coordinates relative to plane 'from' into coordinates of plane 'to'
        /// (a point's coordinates in 'from' become its coordinates in 'to').</summary>
        public static Transform ChangeBasis(Plane from, Plane to) => ToFrame(to) * FromFrame(from);

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a.Get(i, k) * b.Get(k, j);
                    r.Set(i, j, s);
                }
            return r;
        }
        public static Point3d operator *(Transform t, Point3d p)
        {
            double x = t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03;
            double y = t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13;
            double z = t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23;
            double w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
            if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }
    }
}
