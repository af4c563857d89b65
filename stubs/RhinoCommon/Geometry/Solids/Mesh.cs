// Stand-in for RhinoCommon's Rhino.Geometry.Mesh, MeshFace, PointCloud and
// Rhino.Geometry.Collections.MeshVertexList / MeshFaceList. Only the mesh types' names and the members
// MIVENIX reads are needed: no mesh is made here. A point cloud is a plain point list.
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public int A, B, C, D;
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
    }

    public class Mesh : GeometryBase
    {
        Mesh() { }
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        /// <summary>
        /// Both duplicates here return this same mesh, not a copy as in RhinoCommon, so changing
        /// the duplicate changes the original.
        /// </summary>
        public Mesh DuplicateMesh() => this;
        public override GeometryBase Duplicate() => this;
        /// <summary>
        /// Transform changes nothing and returns false, and the box below is always empty;
        /// RhinoCommon moves and measures the vertices.
        /// </summary>
        public override bool Transform(Transform xform) => false;
        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
    }

    public class PointCloud : GeometryBase
    {
        internal List<Point3d> Points = new List<Point3d>();
        internal List<Color> Colors = new List<Color>();
        public PointCloud() { }
        public PointCloud(IEnumerable<Point3d> points) { Points.AddRange(points); }
        public int Count => Points.Count;
        internal bool ContainsColors => Colors.Count > 0;
        public void Add(Point3d point) { Points.Add(point); if (ContainsColors) Colors.Add(Color.Black); }
        public void Add(Point3d point, Color color)
        {
            while (Colors.Count < Points.Count) Colors.Add(Color.Black);
            Points.Add(point); Colors.Add(color);
        }
        public Point3d[] GetPoints() => Points.ToArray();
        public Color[] GetColors() => Colors.ToArray();
        public override bool Transform(Transform xform) { for (int i = 0; i < Points.Count; i++) Points[i] = xform * Points[i]; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points);
        public override GeometryBase Duplicate() { var c = new PointCloud(Points); c.Colors.AddRange(Colors); return c; }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        readonly List<Point3f> L = new List<Point3f>();
        public int Count => L.Count;
        public Point3f this[int index] => L[index];
    }

    public class MeshFaceList
    {
        readonly List<MeshFace> L = new List<MeshFace>();
        public int Count => L.Count;
        public MeshFace this[int index] => L[index];
    }
}
