// Stand-in for RhinoCommon's Rhino.Geometry.InstanceReferenceGeometry: the geometry of a block
// instance, a block definition id and the transform that places it.
using System;
using System.Linq;

namespace Rhino.Geometry
{
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId; Xform = transform;
        }
        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }

        public override bool Transform(Transform xform) { Xform = xform * Xform; return true; }
        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);
        // The box of the definition's objects, placed by Xform (looked up in the active document).
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            var def = RhinoDoc.ActiveDoc?.InstanceDefinitions.FindId(ParentIdefId);
            foreach (var o in def?.GetObjects() ?? new DocObjects.RhinoObject[0])
            {
                var g = o.DuplicateGeometry();
                if (g != null && g.Transform(Xform)) box.Union(g.GetBoundingBox(true));
            }
            return box;
        }
    }
}
