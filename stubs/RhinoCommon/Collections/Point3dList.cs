// Stand-in for RhinoCommon's Rhino.Collections (RhinoList<T>, Point3dList).
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Collections
{
    public class RhinoList<T> : List<T>
    {
        public RhinoList() { }
        public RhinoList(IEnumerable<T> items) : base(items) { }
    }

    public class Point3dList : RhinoList<Point3d>
    {
        public Point3dList() { }
        public Point3dList(IEnumerable<Point3d> points) : base(points) { }
    }
}
