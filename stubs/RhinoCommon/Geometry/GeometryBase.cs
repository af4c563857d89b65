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

    public enum CurveEnd { Start = 1, End = 2 }
    public enum CurveExtensionStyle { Line = 0 }
    public enum CurveOffsetCornerStyle { Sharp = 1 }
    public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }
}
