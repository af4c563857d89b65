/*
 * Builds stacked print paths for soil walls from the path curves inside the selected block
 * instances. The nozzle diameter and inner wall height come from document strings, and half the
 * nozzle is the layer height. Lower path curves are joined, oriented by the user, and copied at
 * every layer up to the inner height. Upper path curves are copied per instance from just above
 * the inner height up to that instance's outer height. They are then joined per height, matched to
 * the nearest lower path, ordered along it and merged into one pass per level. All paths go onto
 * one output layer, and each carries a length in user text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using MIVENIX.Utilities;

namespace MIVENIX.Commands
{
    public class GenerateSoilWallPaths : Command
    {
        // ────────────────────────────────────────────────
        // 定数定義
        // ────────────────────────────────────────────────
        private const string LowerLayer = "図面::土壁ブロック::下部::パス";
        private const string UpperLayer = "図面::土壁ブロック::上部::パス";
        private const string OutLayer = "図面::土壁::パス";

        private const string KeyNozzle = "NozzleDiameter";
        private const string KeyInner = "InnerWallHeight";
        private const string KeyOuter = "OuterWallHeight";

        public override string EnglishName => "mivenixGenerateSoilWallPaths";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // ────────────────────────────────────────────────
            // インスタンスブロック取得
            // ────────────────────────────────────────────────
            var go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt("土壁ブロックを複数選択してください");
            go.GeometryFilter = ObjectType.InstanceReference;
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var curvesLowerSrc = new List<Curve>();
            var upperCurveSrc = new List<(Curve Curve, double Z)>();
            // Missing or unparsable values fall back to a nozzle of 40 and an inner height of
            // 2540.
            double nozzle = ParseHelper.SafeParse(doc.Strings.GetValue(KeyNozzle), 40.0);
            double innerZ = ParseHelper.SafeParse(doc.Strings.GetValue(KeyInner), 2540.0);
            // Half the nozzle diameter is the vertical step between layers, so the defaults give a
            // step of 20.
            double offsetZ = nozzle / 2.0;

            foreach (var r in go.Objects())
            {
                if (r.Object() is not InstanceObject ro) continue;

                BlockHelper.CollectCurvesRecursive(doc, ro, Transform.Identity, LowerLayer, curvesLowerSrc);

                // The outer height is read per instance, and when it is missing it defaults to
                // 1000 above the inner height.
                double outerZ = ParseHelper.SafeParse(ro.Attributes.GetUserString(KeyOuter), innerZ + 1000);
                double upperSpan = outerZ - innerZ;
                // When the outer height is not above the inner height, only the upper copies are
                // skipped; the lower curves from this instance were already collected.
                if (upperSpan <= 0) continue;

                // Worked example with nozzle 40 and inner height 2540: the step is 20, the first
                // upper level is 20 × (floor(127) + 1) = 2560, and an outer height of 3540 gives
                // floor(1000 / 20) = 50 levels, from 2560 up to 3540.
                int steps = Math.Max(1, (int)Math.Floor(upperSpan / offsetZ));
                double startZ = offsetZ * (Math.Floor(innerZ / offsetZ) + 1);

                var tmpUp = new List<Curve>();
                BlockHelper.CollectCurvesRecursive(doc, ro, Transform.Identity, UpperLayer, tmpUp);
                foreach (Curve c in tmpUp)
                {
                    for (int i = 0; i < steps; i++)
                    {
                        // Each source curve is copied and moved up by its level height, and that
                        // height is stored with the copy so the copies can be grouped by level
                        // later.
                        Curve d = c.DuplicateCurve();
                        double z = startZ + offsetZ * i;
                        d.Transform(Transform.Translation(0, 0, z));
                        upperCurveSrc.Add((d, z));
                    }
                }
            }

            if (curvesLowerSrc.Count == 0 && upperCurveSrc.Count == 0)
            {
                RhinoApp.WriteLine("⚠️ パス曲線が見つかりませんでした。");
                return Result.Nothing;
            }

            // ────────────────────────────────────────────────
            // 下部パス処理
            // ────────────────────────────────────────────────
            double tol = doc.ModelAbsoluteTolerance;
            // The join may flip curve directions, and the user sets the direction next.
            var curvesLower = Curve.JoinCurves(curvesLowerSrc, tol, false).ToList();

            RhinoApp.WriteLine($"✅ 下部パス: {curvesLower.Count} 本");
            // A negative result from the interactive reversal cancels the command before anything
            // is added.
            if (DirectionHelper.ReverseCurvesInteractive(curvesLower) < 0)
                return Result.Cancel;

            // ────────────────────────────────────────────────
            // 外形線を蓄積
            // ────────────────────────────────────────────────
            int lowerSteps = Math.Max(1, (int)Math.Floor(innerZ / offsetZ));
            int outIdx = LayerHelper.EnsureLayer(doc, OutLayer);
            foreach (var c in curvesLower)
            {
                // The number of lower layers is floor(inner height / step), at least 1, and copy i
                // is raised by step × (i + 1). With the defaults that is 127 copies from 20 to
                // 2540, so the first upper level at 2560 sits exactly one step above the top lower
                // layer.
                for (int i = 0; i < lowerSteps; i++)
                {
                    Curve moved = c.DuplicateCurve();
                    moved.Transform(Transform.Translation(0, 0, offsetZ * (i + 1)));
                    var attrs = new ObjectAttributes { LayerIndex = outIdx };
                    UserTextHelper.SetLengthMeter(attrs, moved);
                    // Lower copies are added right away, before any upper processing takes place.
                    doc.Objects.AddCurve(moved, attrs);
                }
            }

            // ────────────────────────────────────────────────
            // 上部パス処理（Z値で重複回避）
            // ────────────────────────────────────────────────
            var upperByZ = upperCurveSrc.GroupBy(x => Math.Round(x.Z, 3));
            // upperGroups runs parallel to curvesLower: index i holds a list of height groups for
            // lower path i, and each group holds the joined upper pieces that share one level.
            var upperGroups = new List<List<List<Curve>>>();
            foreach (var zGroup in upperByZ)
            {
                // Level keys are the heights rounded to 3 decimals, so copies from different
                // instances at the same height are joined together.
                var joinedList = Curve.JoinCurves(zGroup.Select(x => x.Curve).ToList(), tol, false).ToList();
                foreach (var joinedUpper in joinedList)
                {
                    // Each joined upper piece is assigned to the lower path whose surface extruded
                    // one unit along Z lies closest to the piece's midpoint by length.
                    Point3d midPt = joinedUpper.PointAtNormalizedLength(0.5);
                    double minDist = double.MaxValue;
                    int matchedIdx = -1;
                    for (int idx = 0; idx < curvesLower.Count; idx++)
                    {
                        var surf = Surface.CreateExtrusion(curvesLower[idx], Vector3d.ZAxis);
                        if (surf.ClosestPoint(midPt, out double u, out double v))
                        {
                            double dist = midPt.DistanceTo(surf.PointAt(u, v));
                            if (dist < minDist)
                            {
                                minDist = dist;
                                matchedIdx = idx;
                            }
                        }
                    }
                    // An upper piece is dropped when there are no lower paths or when no closest
                    // point is found on any of them.
                    if (matchedIdx < 0) continue;

                    // The list is padded with empty slots so that the matched index exists; lower
                    // paths that get no upper pieces keep an empty slot.
                    while (upperGroups.Count <= matchedIdx)
                        upperGroups.Add(new List<List<Curve>>());
                    double zMid = Math.Round(midPt.Z, 3);
                    var slot = upperGroups[matchedIdx];
                    // A piece joins an existing group when its midpoint height is within the model
                    // tolerance of that group's first member; otherwise it starts a new group.
                    var group = slot.FirstOrDefault(lst => lst.Count > 0 && Math.Abs(lst[0].PointAtNormalizedLength(0.5).Z - zMid) < tol);
                    if (group != null) group.Add(joinedUpper);
                    else slot.Add(new List<Curve> { joinedUpper });
                }
            }

            var curvesUpper = new List<Curve>();
            for (int i = 0; i < upperGroups.Count; i++)
            {
                Curve lowerRef = curvesLower[i];
                foreach (var group in upperGroups[i])
                {
                    var sorted = new List<(Curve c, double pos)>();
                    foreach (Curve c in group)
                    {
                        // Each piece is projected onto its lower path by both ends and reversed
                        // when its start lands further along than its end, so every piece in a
                        // group runs in the lower path's direction.
                        double t0 = lowerRef.ClosestPoint(c.PointAtStart, out double param0) ? param0 : 0.0;
                        double t1 = lowerRef.ClosestPoint(c.PointAtEnd, out double param1) ? param1 : 0.0;
                        if (t0 > t1) c.Reverse();
                        // The sort key is the smaller of the two end parameters, so reversing the
                        // piece does not change its key.
                        sorted.Add((c, Math.Min(param0, param1)));
                    }
                    var ordered = sorted.OrderBy(x => x.pos).Select(x => x.c).ToList();
                    // A single piece is used as it is, with no trimming.
                    if (ordered.Count == 1) curvesUpper.Add(ordered[0]);
                    else if (ordered.Count == 2)
                    {
                        Curve A = ordered[0];
                        // Two or three pieces are joined into one continuous pass, trimming by the
                        // nozzle value in parameter space at the inner ends and bridging the gaps
                        // with straight lines; a piece too short to trim is kept whole. Groups with
                        // more than three pieces produce no path.
                        Curve B = ordered[1].Trim(ordered[1].Domain.Min + nozzle, ordered[1].Domain.Max) ?? ordered[1];
                        var mid = new Line(A.PointAtEnd, B.PointAtStart);
                        // Only the first result of the join is kept as the pass for this level.
                        curvesUpper.Add(Curve.JoinCurves(new[] { A, new LineCurve(mid), B }, tol)[0]);
                    }
                    else if (ordered.Count == 3)
                    {
                        Curve A = ordered[0];
                        // In the three-piece case, the middle piece loses the nozzle value at its
                        // end and the last piece loses it at its start.
                        Curve B = ordered[1].Trim(ordered[1].Domain.Min, ordered[1].Domain.Max - nozzle) ?? ordered[1];
                        Curve C = ordered[2].Trim(ordered[2].Domain.Min + nozzle, ordered[2].Domain.Max) ?? ordered[2];
                        var ab = new Line(A.PointAtEnd, B.PointAtStart);
                        var bc = new Line(B.PointAtEnd, C.PointAtStart);
                        curvesUpper.Add(Curve.JoinCurves(new[] { A, new LineCurve(ab), B, new LineCurve(bc), C }, tol)[0]);
                    }
                }
            }

            // Upper passes go on the same layer as the lower copies, and each also gets its length
            // in user text.
            foreach (var c in curvesUpper)
            {
                var attrs = new ObjectAttributes { LayerIndex = outIdx };
                UserTextHelper.SetLengthMeter(attrs, c);
                doc.Objects.AddCurve(c, attrs);
            }

            doc.Views.Redraw();
            // The reported upper count is the number of stacked source copies, not the number of
            // merged passes.
            RhinoApp.WriteLine($"✅ パスを '{OutLayer}' に配置しました。上部: {upperCurveSrc.Count} 本");
            return Result.Success;
        }
    }
}
