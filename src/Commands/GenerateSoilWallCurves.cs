/*
 * Turns closed section outlines inside the selected block instances into outline curves and solid
 * hatches. Curves are collected from a lower and an upper section sublayer of each selected
 * instance into one list per section. Each list is then joined, and only the closed results are
 * added to their own outline and hatch layers. The lower section is written first, then the upper.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using MIVENIX.Utilities;

namespace MIVENIX.Commands
{
    public class GenerateSoilWallCurves : Command
    {
        /// <summary>
        /// The two section paths sit under the block base path; the curves are read from these
        /// sublayers and the results go to the outline and hatch layers below.
        /// </summary>
        private const string SecBase = "図面::土壁ブロック";
        private const string LowerSec = SecBase + "::下部::断面";
        private const string UpperSec = SecBase + "::上部::断面";
        private const string LowerOut = "図面::土壁::外形線_下部";
        private const string UpperOut = "図面::土壁::外形線_上部";
        private const string LowerHatch = "図面::土壁::ハッチ_下部";
        private const string UpperHatch = "図面::土壁::ハッチ_上部";

        public override string EnglishName => "mivenixGenerateSoilWallCurves";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt("土壁ブロックを選択する");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.InstanceReference;
            // At least one instance is required and there is no upper limit; a cancel or failure
            // is passed back as the getter's own result.
            go.GetMultiple(1, 0);

            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var curvesLower = new List<Curve>();
            var curvesUpper = new List<Curve>();

            for (int i = 0; i < go.ObjectCount; i++)
            {
                // Selected objects that are not block instances are skipped.
                if (go.Object(i).Object() is not InstanceObject ro) continue;
                // Every instance starts from the identity transform, and the same lists are filled
                // for all instances, so one section can join curves that come from different
                // blocks.
                BlockHelper.CollectCurvesRecursive(doc, ro, Transform.Identity, LowerSec, curvesLower);
                BlockHelper.CollectCurvesRecursive(doc, ro, Transform.Identity, UpperSec, curvesUpper);
            }

            // The command stops only when both sections are empty; one empty section is fine
            // because ProcessSection returns early for it.
            if (curvesLower.Count == 0 && curvesUpper.Count == 0)
            {
                RhinoApp.WriteLine("⚠️ 対象レイヤーの曲線が見つからなかった。");
                return Result.Nothing;
            }

            ProcessSection(doc, curvesLower, LowerOut, LowerHatch);
            ProcessSection(doc, curvesUpper, UpperOut, UpperHatch);

            return Result.Success;
        }

        private void ProcessSection(RhinoDoc doc, List<Curve> curves, string outlineLayer, string hatchLayer)
        {
            // Returning here means the outline and hatch layers are never created for an empty
            // section.
            if (curves.Count == 0) return;

            double tol = doc.ModelAbsoluteTolerance;
            // Pieces that meet within the model tolerance are merged, and only closed results are
            // kept; open results get no outline, no hatch and no message.
            var joined = Curve.JoinCurves(curves, tol);
            var closed = new List<Curve>();
            foreach (var c in joined) if (c.IsClosed) closed.Add(c);

            RhinoApp.WriteLine($"  [{outlineLayer}] 閉曲線数: {closed.Count}");
            if (closed.Count == 0) return;

            int outIdx = LayerHelper.EnsureLayer(doc, outlineLayer);
            int hatIdx = LayerHelper.EnsureLayer(doc, hatchLayer);
            var solidPattern = doc.HatchPatterns.FindName("Solid");
            int solidIdx = solidPattern.Index;

            foreach (var crv in closed)
            {
                // Each closed curve is added once as an outline and then filled with the solid
                // pattern at rotation 0 and scale 1; every hatch that Hatch.Create returns for it
                // goes on the hatch layer.
                doc.Objects.AddCurve(crv, new ObjectAttributes { LayerIndex = outIdx });

                var hatches = Hatch.Create(crv, solidIdx, 0.0, 1.0, tol);
                foreach (var h in hatches)
                    doc.Objects.AddHatch(h, new ObjectAttributes { LayerIndex = hatIdx });
            }
        }
    }
}
