// Stand-in for RhinoCommon's Rhino.Collections.Point3dList.
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Collections
{
    /// <summary>
    /// Derives from List&lt;Point3d&gt; here, not from RhinoCommon's RhinoList&lt;Point3d&gt;.
    /// </summary>
    public class Point3dList : List<Point3d>
    {
        public Point3dList(IEnumerable<Point3d> points) : base(points) { }
    }
}
