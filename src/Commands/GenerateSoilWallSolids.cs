/*
 * Builds soil wall solids from the selected block instances and adds them to one model layer with
 * a box texture mapping. Instances are processed in parallel, and each reads its inner and outer
 * wall heights from its own user text. Surfaces on the lower base layer are extruded to the inner
 * height, and surfaces on the upper base layer are extruded by the difference and raised to the
 * inner height. The resulting breps are gathered in a concurrent bag and added to the document
 * after the parallel loop ends.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Render;
using MIVENIX.Utilities;

namespace MIVENIX.Commands
{
    public class GenerateSoilWallSolids : Command
    {

        private const string LwrSurf = "図面::土壁ブロック::下部::モデルベース";
        private const string UprSurf = "図面::土壁ブロック::上部::モデルベース";
        private const string BakeLayer = "モデル::土壁";

        public override string EnglishName => "mivenixGenerateSoilWallSolids";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt("土壁ブロックを複数選択してください");
            go.GeometryFilter = ObjectType.InstanceReference;
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            //--- ここから並列化 ---
            var solids = new ConcurrentBag<Brep>();
            // Each selected index may run on a different thread, and results are shared only
            // through the thread-safe bag.
            Parallel.ForEach(Enumerable.Range(0, go.ObjectCount), (idx) =>
            {
                if (go.Object(idx).Object() is not InstanceObject biRef) return;

                double innerZ = ParseHelper.SafeParse(biRef.Attributes.GetUserString("InnerWallHeight"), 0);
                double outerZ = ParseHelper.SafeParse(biRef.Attributes.GetUserString("OuterWallHeight"), 0);
                // An instance with a missing, zero or negative height yields no solids.
                if (innerZ <= 0 || outerZ <= 0) return;

                var blockBreps = new List<Brep>();
                // Lower solids get the inner height as their extrusion height and are not moved.
                BlockHelper.CollectExtrudedBreps(doc, biRef, Transform.Identity, LwrSurf, innerZ, Transform.Identity, blockBreps);

                if (outerZ - innerZ > 0)
                {
                    double upperHeight = outerZ - innerZ;
                    // Upper solids get the outer height minus the inner height, then are moved up
                    // by the inner height so they start where the lower solids end.
                    Transform moveUp = Transform.Translation(0, 0, Math.Abs(innerZ));
                    BlockHelper.CollectExtrudedBreps(doc, biRef, Transform.Identity, UprSurf, upperHeight, moveUp, blockBreps);

                    // The branches differ only in this early return, and an empty list adds
                    // nothing in either branch.
                    if (blockBreps.Count == 0) return;

                    foreach (var brep in blockBreps)
                    {
                        solids.Add(brep);
                    }
                }
                else
                {
                    foreach (var brep in blockBreps)
                    {
                        solids.Add(brep);
                    }
                }
            });

            if (solids.IsEmpty)
            {
                RhinoApp.WriteLine("⚠️ 押し出しソリッドが作成できませんでした。");
                return Result.Nothing;
            }

            //--- bake ---
            int bakeIdx = LayerHelper.EnsureLayer(doc, BakeLayer);
            // One box mapping with 200-unit sides on the world XY plane is shared by every added
            // solid.
            var morantanaMapping = TextureMapping.CreateBoxMapping(Plane.WorldXY, new Interval(0, 200), new Interval(0, 200), new Interval(0, 200), true);
            foreach (var b in solids)
            {
                var attrs = new ObjectAttributes { LayerIndex = bakeIdx };
                Guid solidGuid = doc.Objects.AddBrep(b, attrs);
                var objRef = new ObjRef(doc, solidGuid);
                // The mapping is set on channel 1 of each newly added solid; the bag's iteration
                // order, and so the order of addition, is not fixed.
                doc.Objects.ModifyTextureMapping(objRef, 1, morantanaMapping);
            }

            RhinoApp.WriteLine($"✅ {solids.Count} ソリッドを '{BakeLayer}' に bake しました。");

            return Result.Success;
        }
    }
}
