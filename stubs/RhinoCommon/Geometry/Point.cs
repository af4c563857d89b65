// Stand-in for RhinoCommon's Rhino.Geometry.Point (a point object's geometry).
namespace Rhino.Geometry
{
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override bool Transform(Transform xform) { Location = xform * Location; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override GeometryBase Duplicate() => new Point(Location);
    }
}
