/*
 * Draws a preview of a block definition after the viewport has drawn its objects. Each curve in
 * the definition is copied, moved by Transform and drawn in PreviewColor at thickness 2. Transform
 * can be set at any time, and the next redraw uses its current value. Non-curve geometry,
 * including nested instances, is not drawn.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;
using System.Drawing.Imaging;
using Rhino.Collections;

using Rhino.Input;
using Rhino.Input.Custom;

namespace MIVENIX.Utilities
{
    public class BlockPreviewConduit : DisplayConduit
    {
        public InstanceDefinition Definition { get; }
        public Transform Transform { get; set; } = Transform.Identity;
        public Color PreviewColor { get; set; } = Color.FromArgb(120, Color.Cyan); // 半透明シアン

        public BlockPreviewConduit(InstanceDefinition def)
        {
            Definition = def;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (Definition == null) return;
            var objs = Definition.GetObjects();
            if (objs == null) return;

            foreach (var obj in objs)
            {
                if (obj.Geometry is Curve crv)
                {
                    // The copy keeps the definition's own curve unchanged when the transform is
                    // applied.
                    var c = crv.DuplicateCurve();
                    c?.Transform(Transform);
                    if (c != null)
                        e.Display.DrawCurve(c, PreviewColor, 2);
                }
            }
        }
    }
}
