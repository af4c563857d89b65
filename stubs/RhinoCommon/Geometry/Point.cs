// Stand-in for RhinoCommon's Rhino.Geometry.Point (a point object's geometry). Only its name and
// Location are needed: no point object is made here.
namespace Rhino.Geometry
{
    public class Point : GeometryBase
    {
        Point() { }
        public Point3d Location { get; }
        public override bool Transform(Transform xform) => false;
        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
        public override GeometryBase Duplicate() => this;
    }
}
