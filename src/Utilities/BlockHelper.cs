/*
 * Collects geometry on one layer from inside block instances, descending into nested instances and
 * placing everything in world coordinates. At each level the parent transform is multiplied by the
 * instance's own transform and passed down, so leaf geometry lands where it appears in the model.
 * CollectCurvesRecursive copies matching curves. CollectExtrudedBreps turns the first face of each
 * matching brep into a capped vertical solid. Both append to a list the caller owns.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace MIVENIX.Utilities
{
    public static class BlockHelper
    {
        // カーブ再帰収集
        public static void CollectCurvesRecursive(RhinoDoc doc, InstanceObject inst, Transform parentXf,
            string targetLayerPath, List<Curve> collectedCurves)
        {
            // The instance transform is the right-hand factor, so it applies first and the outer
            // blocks' transforms apply after it. For a top-level instance, passing
            // Transform.Identity as parentXf leaves only its own placement.
            Transform combined = parentXf * inst.InstanceXform;

            foreach (var obj in inst.InstanceDefinition.GetObjects())
            {
                if (obj is InstanceObject nested)
                {
                    CollectCurvesRecursive(doc, nested, combined, targetLayerPath, collectedCurves);
                }
                else if (obj is CurveObject crv)
                {
                    var layer = doc.Layers[crv.Attributes.LayerIndex];
                    // This is an exact, case-sensitive match on the full path, such as
                    // "Parent::Child". A bare child name never matches a nested layer.
                    if (layer.FullPath == targetLayerPath)
                    {
                        Curve curve = crv.CurveGeometry.DuplicateCurve();
                        curve.Transform(combined);
                        collectedCurves.Add(curve);
                    }
                }
            }
        }

        // Brep再帰収集
        public static void CollectExtrudedBreps(RhinoDoc doc, InstanceObject inst, Transform parentXf,
                                                string targetLayer, double height, Transform extraXf, List<Brep> outSolids)
        {
            Transform combined = parentXf * inst.InstanceXform;

            foreach (var obj in inst.InstanceDefinition.GetObjects())
            {
                if (obj is InstanceObject nested)
                {
                    CollectExtrudedBreps(doc, nested, combined, targetLayer, height, extraXf, outSolids);
                }
                else if (obj is BrepObject bObj)
                {
                    var layer = doc.Layers[bObj.Attributes.LayerIndex];
                    if (layer.FullPath != targetLayer) continue;

                    Brep brep = bObj.BrepGeometry.DuplicateBrep();
                    // extraXf is the right-hand factor, so it acts on the brep before the block
                    // placement does.
                    brep.Transform(combined * extraXf);
                    if (brep.Faces.Count == 0) continue;

                    // Only the first face and its outer loop are used, so holes are not part of
                    // the outline.
                    var face = brep.Faces[0];
                    if (face.IsPlanar())
                    {
                        var outline = face.OuterLoop?.To3dCurve();
                        if (outline != null)
                        {
                            // The solid rises along world +Z by height, whatever the face's
                            // orientation. A null at any step drops this brep without notice.
                            var solid = Surface.CreateExtrusion(outline, Vector3d.ZAxis * height)?.ToBrep()
                                        ?.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                            if (solid != null)
                                outSolids.Add(solid);
                        }
                    }
                }
            }
        }


    }
}
