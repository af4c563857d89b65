// Stand-in for RhinoCommon's Rhino.Render.TextureMapping: a box mapping is only recorded on the
// object it is given to (there is no renderer here).
using Rhino.Geometry;

namespace Rhino.Render
{
    public class TextureMapping
    {
        internal Plane Plane;
        internal Interval DX, DY, DZ;
        internal bool Capped;
        TextureMapping() { }

        public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped) =>
            new TextureMapping { Plane = plane, DX = dx, DY = dy, DZ = dz, Capped = capped };
    }
}
