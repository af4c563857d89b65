// Stand-in for RhinoCommon's Rhino.Render.TextureMapping: there is no renderer here, so a box
// mapping holds nothing.
using Rhino.Geometry;

namespace Rhino.Render
{
    public class TextureMapping
    {
        TextureMapping() { }

        public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped) => new TextureMapping();
    }
}
