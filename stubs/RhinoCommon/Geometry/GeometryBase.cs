// Stand-in for RhinoCommon's Rhino.Geometry.GeometryBase (base of all geometry), ComponentIndex and the curve enums.
using System;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : IDisposable
    {
        public abstract bool Transform(Transform xform);
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public abstract GeometryBase Duplicate();
        public virtual bool IsValid => true;
        public void Dispose() { }
    }

    /// <summary>Sub-object index; the stand-in never selects sub-objects, so it is always Unset.</summary>
    public struct ComponentIndex
    {
        public int Index;
        public static ComponentIndex Unset => new ComponentIndex { Index = -1 };
    }

    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }
}
