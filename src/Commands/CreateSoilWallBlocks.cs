/*
 * Lays a run of wall block instances along a polyline the user clicks. Each segment gets middle
 * modules at a fixed pitch, alternating between two definitions, with a corner block at each inner
 * vertex and an end block at each end. RunCommand loads the block definitions by name, reads two
 * height values from the document strings, then gathers points in a loop. That loop's options (end
 * kinds, flip, heights, undo) live in locals that the DynamicDraw preview also reads. Both the
 * preview and the final commit go through ComputePlacementsOpenPolyline; the commit adds each
 * placement as an instance and writes the two heights onto it as user text. The optional Junction
 * path swaps a clicked Mid block for a junction block before drawing starts and records the swap
 * in a JunctionState, so RevertJunctionIfNeeded can undo it on each cancel or failure exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Specialized;

namespace MIVENIX.Commands
{
    public class CreateSoilWallBlocks : Rhino.Commands.Command
    {
        /// <summary>
        /// Spacing between middle modules along a segment. A segment of length L gets floor(L /
        /// 455) - 1 interior modules when that is positive, so 2000 gives 3 and 900 gives none.
        /// </summary>
        private const double BlockPitch = 455.0;
        /// <summary>
        /// Segments shorter than this are skipped entirely. It is also the tolerance for treating a
        /// module as equidistant from both ends of a segment.
        /// </summary>
        private const double Tol = 0.1;
        /// <summary>
        /// Block definition names looked up in the document by LoadBlockRefs; a definition must
        /// carry exactly one of these names to be used.
        /// </summary>
        private static class BlockNames
        {
            public const string LeftCapIn = "3DPwall_LeftCap-I-N";
            public const string LeftCapOut = "3DPwall_LeftCap-E-N";
            public const string RightCapIn = "3DPwall_RightCap-I-N";
            public const string RightCapOut = "3DPwall_RightCap-E-N";
            public const string MiddleIn = "3DPwall_Mid-I-N";
            public const string MiddleOut = "3DPwall_Mid-E-N";
            public const string Corner = "3DPwall_CornerRound-N-N";
            public const string RightWinIn = "3DPwall_RightOpenings-I-N";
            public const string RightWinOut = "3DPwall_RightOpenings-N-N";
            public const string LeftWinIn = "3DPwall_LeftOpenings-I-N";
            public const string LeftWinOut = "3DPwall_LeftOpenings-N-N";
            public const string JctLeftN = "3DPwall_JctLeft-N-N";
            public const string JctLeftOut = "3DPwall_JctLeft-E-N";
        }

        // UserText / Settings キー
        private const string KeyInner = "InnerWallHeight";
        /// <summary>
        /// The same two keys are read from the document string table as defaults and written as
        /// per-object user strings on every placed block.
        /// </summary>
        private const string KeyOuter = "OuterWallHeight";

        /// <summary>
        /// Name the user types to run the command in Rhino.
        /// </summary>
        public override string EnglishName => "mivenixCreateSoilWallBlocks";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // ==== 起動時ブロック取得 ====
            var refs = LoadBlockRefs(doc);
            // LoadBlockRefs has already printed which blocks are required when it returns null.
            if (refs == null) return Result.Cancel;

            // ==== 既定値（DocUserStrings 優先、無ければ 0/0）====
            // A missing or unparsable value yields 0.
            // オプション（デフォルトはドキュメント値）
            double curInner = GetDocUserNumber(doc, KeyInner);
            // These two values seed the InnerH/OuterH options each pass and are the values written
            // onto every block at commit.
            double curOuter = GetDocUserNumber(doc, KeyOuter);

            // ==== オプション状態（点取得前に既定値を設定）====
            // 既定は両端窓
            EndKind rightEndKind = EndKind.Window;
            // These locals are captured by the DynamicDraw lambda, so option changes show up in
            // the preview immediately.
            EndKind leftEndKind = EndKind.Window;
            // When true, the clicked points are reversed before placement, so the last clicked
            // point receives the right end and the first receives the left end.
            bool flipOrder = false;

            // ==== Junction（Mid をクリックして既存から開始する補助）====
            var jct = new JunctionState();

            // When the Junction path succeeds, the start point is the origin of the replaced Mid
            // block rather than a clicked point.
            Point3d startPt = Point3d.Unset;
            while (true)
            {
                var startGp = new GetPoint();
                startGp.SetCommandPrompt("始点を指定（または Junction で既存Midから開始）");
                startGp.AcceptNothing(false);
                // The returned index is compared with the chosen option's Index to recognise the
                // Junction choice.
                var mJunction = startGp.AddOption("Junction");
                var startRes = startGp.Get();
                if (startRes == GetResult.Point) { startPt = startGp.Point(); break; }
                if (startRes == GetResult.Option)
                {
                    var opt = startGp.Option();
                    if (opt != null && opt.Index == mJunction)
                    {
                        // A successful call has already deleted the selected Mid block and added a
                        // junction block in its place.
                        var jr = SelectMidAndPrepareJunction(doc, refs, jct);
                        if (jr == JunctionResult.Success)
                        {
                            startPt = jct.JctPlane.Origin;
                            break;
                        }
                        // Cancel here means the selection was abandoned or the junction definition
                        // was missing; the document is unchanged at that point, so the start
                        // prompt is shown again.
                        if (jr == JunctionResult.Cancel)
                        {
                            // 戻る（選択キャンセル）は始点ループを再度表示
                            continue;
                        }
                        // 無効時は中止
                        RevertJunctionIfNeeded(doc, jct);
                        // Any other JunctionResult ends the command, restoring the original block
                        // first if a swap was made.
                        return Result.Cancel;
                    }
                }
                // キャンセル
                RevertJunctionIfNeeded(doc, jct);
                return startGp.CommandResult();
            }

            // The first point is never removed; Undo stops at one point, so a junction-derived
            // start stays fixed.
            var points = new List<Point3d> { startPt };

            while (true)
            {
                // A fresh GetPoint each pass lets the toggles and numbers be built from the
                // current state, so the prompt shows the latest values.
                var gp = new GetPoint();
                gp.SetCommandPrompt("次の点を指定（Enter=確定 / Undo / RightEnd / LeftEnd / Flip / InnerH / OuterH）");
                gp.AcceptNothing(true);

                // True means Window, so CurrentValue is mapped back to EndKind with true giving
                // Window.
                var tRight = new OptionToggle(rightEndKind == EndKind.Window, "Cap", "Window");
                var tLeft = new OptionToggle(leftEndKind == EndKind.Window, "Cap", "Window");
                var tFlip = new OptionToggle(flipOrder, "Off", "On");
                // The bounds are wide enough that any height the user types is accepted.
                var oInner = new OptionDouble(curInner, -1e9, 1e9);
                var oOuter = new OptionDouble(curOuter, -1e9, 1e9);

                var iRight = gp.AddOptionToggle("RightEnd", ref tRight);
                var iLeft = gp.AddOptionToggle("LeftEnd", ref tLeft);
                var iFlip = gp.AddOptionToggle("Flip", ref tFlip);
                var iInnerH = gp.AddOptionDouble("InnerH", ref oInner);
                var iOuterH = gp.AddOptionDouble("OuterH", ref oOuter);
                var iUndo = gp.AddOption("Undo");

                // Runs on every mouse move: the candidate cursor point is appended and the full
                // placement list is recomputed, mirroring the commit path below.
                gp.DynamicDraw += (s, e) =>
                {
                    if (points.Count == 0) return;
                    var preview = new List<Point3d>(points);
                    preview.Add(e.CurrentPoint);
                    // Reversing here keeps the preview consistent with the reversal applied at
                    // commit.
                    if (flipOrder) preview.Reverse();

                    // ラバーバンド：白い折れ線と頂点点
                    e.Display.DrawPolyline(preview, Color.White, 2);
                    foreach (var pt in preview)
                        e.Display.DrawPoint(pt, Rhino.Display.PointStyle.ControlPoint, 5f, Color.White);

                    // 生成
                    // 端部定義を決定
                    (InstanceDefinition RightIn, InstanceDefinition RightOut) rightEnds = ResolveEnds(rightEndKind, refs.RightCapIn, refs.RightCapOut, refs.RightWinIn, refs.RightWinOut);
                    (InstanceDefinition LeftIn, InstanceDefinition LeftOut) leftEnds = ResolveEnds(leftEndKind, refs.LeftCapIn, refs.LeftCapOut, refs.LeftWinIn, refs.LeftWinOut);

                    // Junction の適用（選択がある場合のみ）
                    InstanceDefinition jRight = null;
                    InstanceDefinition jLeft = null;
                    Plane? jctRightPlaneOpt = null;
                    Plane? jctLeftPlaneOpt = null;
                    bool skipRightCapDraw = false;
                    // Without flip the junction sits at the first point and is already in the
                    // document, so the right end is not drawn over it; with flip it becomes the
                    // last point and is drawn as the left end at the stored plane.
                    if (jct.Enabled)
                    {
                        if (!flipOrder)
                        {
                            jRight = jct.JctDef;
                            jctRightPlaneOpt = jct.JctPlane;
                            skipRightCapDraw = true;
                        }
                        else
                        {
                            jLeft = jct.JctDef;
                            jctLeftPlaneOpt = jct.JctPlane;
                        }
                    }

                    // The trailing false means the left end is always placed.
                    var placements = ComputePlacementsOpenPolyline(preview, rightEnds.RightIn, rightEnds.RightOut, leftEnds.LeftIn, leftEnds.LeftOut, refs.Corner, refs.MiddleIn, refs.MiddleOut,
                        jRight, jLeft, jctRightPlaneOpt, jctLeftPlaneOpt, skipRightCapDraw, false);

                    // レンダリング（壁体は半透明緑）
                    DrawPlacements(e, placements);
                };

                var res = gp.Get();

                if (res == GetResult.Point)
                {
                    var pt = gp.Point();
                    points.Add(pt);
                    continue;
                }

                if (res == GetResult.Option)
                {
                    var ov = gp.Option();
                    if (ov != null)
                    {
                        if (ov.Index == iUndo)
                        {
                            // With one point left only the start remains, and it cannot be undone.
                            if (points.Count > 1)
                            {
                                points.RemoveAt(points.Count - 1);
                                doc.Views.Redraw();
                            }
                            else
                            {
                                RhinoApp.WriteLine("取り消せる点がありません。");
                            }
                        }
                        else if (ov.Index == iRight)
                        {
                            // The next loop pass rebuilds the prompt, and the preview, from this
                            // updated value.
                            rightEndKind = tRight.CurrentValue ? EndKind.Window : EndKind.Cap;
                        }
                        else if (ov.Index == iLeft)
                        {
                            leftEndKind = tLeft.CurrentValue ? EndKind.Window : EndKind.Cap;
                        }
                        else if (ov.Index == iFlip)
                        {
                            flipOrder = tFlip.CurrentValue;
                        }
                        else if (ov.Index == iInnerH)
                        {
                            curInner = oInner.CurrentValue;
                        }
                        else if (ov.Index == iOuterH)
                        {
                            curOuter = oOuter.CurrentValue;
                        }
                    }
                    continue;
                }

                // Enter with no point commits the wall.
                if (res == GetResult.Nothing)
                {
                    if (points.Count >= 2)
                    {
                        var finalPts = new List<Point3d>(points);
                        // The point list is copied so reversing for Flip does not change the
                        // points gathered by the loop.
                        if (flipOrder) finalPts.Reverse();

                        // 端部定義を決定
                        (InstanceDefinition RightIn, InstanceDefinition RightOut) rightEnds = ResolveEnds(rightEndKind, refs.RightCapIn, refs.RightCapOut, refs.RightWinIn, refs.RightWinOut);
                        (InstanceDefinition LeftIn, InstanceDefinition LeftOut) leftEnds = ResolveEnds(leftEndKind, refs.LeftCapIn, refs.LeftCapOut, refs.LeftWinIn, refs.LeftWinOut);

                        // Junction の適用（選択がある場合のみ）
                        InstanceDefinition jRight = null;
                        InstanceDefinition jLeft = null;
                        Plane? jctRightPlaneOpt = null;
                        Plane? jctLeftPlaneOpt = null;
                        bool skipRightCap = false;
                        if (jct.Enabled)
                        {
                            if (!flipOrder)
                            {
                                jRight = jct.JctDef;
                                jctRightPlaneOpt = jct.JctPlane;
                                skipRightCap = true;
                            }
                            else
                            {
                                jLeft = jct.JctDef;
                                jctLeftPlaneOpt = jct.JctPlane;
                                // With flip, the junction is placed again through the placement
                                // list as the left end, so the one added during selection is
                                // deleted first to avoid two copies. The new one gets only the
                                // height keys written at commit, not the Mid block's copied
                                // strings.
                                if (jct.PlacedJctId != Guid.Empty)
                                {
                                    doc.Objects.Delete(jct.PlacedJctId, true);
                                    jct.PlacedJctId = Guid.Empty;
                                }
                            }
                        }

                        var placements = ComputePlacementsOpenPolyline(finalPts, rightEnds.RightIn, rightEnds.RightOut, leftEnds.LeftIn, leftEnds.LeftOut, refs.Corner, refs.MiddleIn, refs.MiddleOut,
                            jRight, jLeft, jctRightPlaneOpt, jctLeftPlaneOpt, skipRightCap, false);
                        // Every placement, corners and ends included, is tagged with the current
                        // inner and outer heights.
                        AddPlacementsWithUserText(doc, placements, curInner, curOuter);

                        // Junction によって追加した右端の Junction ブロックにもユーザーテキストを付ける
                        if (jct.Enabled && !flipOrder && jct.PlacedJctId != Guid.Empty)
                        {
                            UpdateUserText(doc, jct.PlacedJctId, curInner, curOuter);
                        }

                        doc.Views.Redraw();
                        return Result.Success;
                    }
                    else
                    {
                        // Fewer than two points makes no segment, so any junction swap is rolled
                        // back before cancelling.
                        RhinoApp.WriteLine("点が不足しています（2点以上必要）。");
                        RevertJunctionIfNeeded(doc, jct);
                        return Result.Cancel;
                    }
                }

                // キャンセル/ESC またはエラー
                RevertJunctionIfNeeded(doc, jct);
                return gp.CommandResult();
            }
        }
        /// <summary>
        /// Window is honoured only when both window definitions exist; ResolveEnds otherwise falls
        /// back to Cap.
        /// </summary>
        private enum EndKind
        {
            Cap,
            Window
        }

        /// <summary>
        /// Resolved definitions for every block name. Only the two caps on each side and the two
        /// middles are required; corner, window and junction entries may be null.
        /// </summary>
        private sealed class BlockRefs
        {
            public InstanceDefinition LeftCapIn;
            public InstanceDefinition LeftCapOut;
            public InstanceDefinition RightCapIn;
            public InstanceDefinition RightCapOut;
            public InstanceDefinition MiddleIn;
            public InstanceDefinition MiddleOut;
            public InstanceDefinition Corner;
            public InstanceDefinition RightWinIn;
            public InstanceDefinition RightWinOut;
            public InstanceDefinition LeftWinIn;
            public InstanceDefinition LeftWinOut;
            public InstanceDefinition JctLeftN;
            public InstanceDefinition JctLeftOut;
        }

        /// <summary>
        /// Reads the document-wide string table, not per-object user text.
        /// </summary>
        private static double GetDocUserNumber(RhinoDoc doc, string key)
        {
            var v = doc.Strings.GetValue(key);
            if (string.IsNullOrWhiteSpace(v)) return 0.0;
            // Invariant culture, so a stored value such as "2540" parses the same in any locale.
            if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
            return 0.0;
        }

        /// <summary>
        /// Looks up every definition and returns null if any cap or middle definition is missing.
        /// The optional window, corner and junction entries are checked later where they are used.
        /// </summary>
        private static BlockRefs LoadBlockRefs(RhinoDoc doc)
        {
            var refs = new BlockRefs
            {
                LeftCapIn = TryFindDef(doc, BlockNames.LeftCapIn),
                LeftCapOut = TryFindDef(doc, BlockNames.LeftCapOut),
                RightCapIn = TryFindDef(doc, BlockNames.RightCapIn),
                RightCapOut = TryFindDef(doc, BlockNames.RightCapOut),
                MiddleIn = TryFindDef(doc, BlockNames.MiddleIn),
                MiddleOut = TryFindDef(doc, BlockNames.MiddleOut),
                Corner = TryFindDef(doc, BlockNames.Corner),
                RightWinIn = TryFindDef(doc, BlockNames.RightWinIn),
                RightWinOut = TryFindDef(doc, BlockNames.RightWinOut),
                LeftWinIn = TryFindDef(doc, BlockNames.LeftWinIn),
                LeftWinOut = TryFindDef(doc, BlockNames.LeftWinOut),
                JctLeftN = TryFindDef(doc, BlockNames.JctLeftN),
                JctLeftOut = TryFindDef(doc, BlockNames.JctLeftOut),
            };

            if (refs.LeftCapIn == null || refs.LeftCapOut == null ||
                refs.RightCapIn == null || refs.RightCapOut == null ||
                refs.MiddleIn == null || refs.MiddleOut == null)
            {
                RhinoApp.WriteLine("必要なブロックが見つかりません。Left/Right Cap (In/Out) と Middle(I/O) を読み込んでください。");
                return null;
            }
            return refs;
        }

        /// <summary>
        /// Returns the window pair only when Window is requested and both window definitions exist;
        /// otherwise it returns the cap pair. Callers deconstruct it into tuples named after the
        /// side.
        /// </summary>
        private static (InstanceDefinition In, InstanceDefinition Out) ResolveEnds(EndKind kind, InstanceDefinition capIn, InstanceDefinition capOut, InstanceDefinition winIn, InstanceDefinition winOut)
        {
            if (kind == EndKind.Window && winIn != null && winOut != null)
                return (winIn, winOut);
            return (capIn, capOut);
        }

        /// <summary>
        /// The table's Find returns null for an unknown name, which the callers test for.
        /// </summary>
        private static InstanceDefinition TryFindDef(RhinoDoc doc, string name)
        {
            return doc.InstanceDefinitions.Find(name);
        }

        /// <summary>
        /// A block definition together with the plane that WorldXY is mapped to when the block is
        /// drawn or inserted.
        /// </summary>
        private struct Placement
        {
            public InstanceDefinition Def;
            public Plane Plane;
        }

        /// <summary>
        /// Walks each segment pts[i] to pts[i+1]. For each one it places interior middle modules, a
        /// right end at the first point when i is 0, a corner at each inner vertex, and a left end
        /// at the final point. Returns the list in that per-segment order without touching the
        /// document. Junction overrides replace an end's definition and plane, and the skip flags
        /// drop an end entirely.
        /// </summary>
        private static List<Placement> ComputePlacementsOpenPolyline(
            List<Point3d> pts,
            InstanceDefinition rightEndIn, InstanceDefinition rightEndOut,
            InstanceDefinition leftEndIn, InstanceDefinition leftEndOut,
            InstanceDefinition corner,
            InstanceDefinition middleIn, InstanceDefinition middleOut,
            InstanceDefinition jctRightOverride, InstanceDefinition jctLeftOverride,
            Plane? jctRightPlane, Plane? jctLeftPlane,
            bool skipRightCapPlacement, bool skipLeftCapPlacement)
        {
            var list = new List<Placement>();
            // Fewer than two points yields an empty list, so nothing is drawn or added.
            if (pts == null || pts.Count < 2) return list;

            // For n points there are n-1 segments, indexed 0..lastSegIndex.
            int lastSegIndex = pts.Count - 2;
            for (int i = 0; i <= lastSegIndex; i++)
            {
                var p0 = pts[i];
                var p1 = pts[i + 1];
                // The direction runs from p1 back to p0, so every block on this segment, including
                // the corner at p1, has its X axis pointing against the drawing direction.
                var dir = p0 - p1;
                if (!dir.IsValid || dir.IsZero) continue;
                dir.Unitize();

                double L = p0.DistanceTo(p1);
                // Skipping here also drops the end or corner that this segment would have placed.
                // A too-short first segment therefore gets no right end.
                if (L < Tol) continue;

                bool hasPrevSeg = (i >= 1);
                bool hasNextSeg = (i < lastSegIndex);

                // Example: L = 2000 gives k = 4, and modules sit at 455, 910 and 1365 from p0,
                // leaving 635 before p1.
                int k = (int)Math.Floor(L / BlockPitch);

                var interiorPts = new List<Point3d>();
                var interiorIsInner = new List<bool>();

                // With k of 0 or 1 no interior module fits, and the ends below fall back to their
                // Out variant.
                if (k > 1)
                {
                    // Unlike dir, this points forward from p0 to p1, so module positions are
                    // measured out from p0.
                    var toL = p1 - p0; toL.Unitize();
                    for (int j = 1; j < k; j++)
                    {
                        double distFromP0 = j * BlockPitch;
                        double distFromP1 = L - distFromP0;
                        // idxFromP0 counts interior modules from p0 (0 nearest) and idxFromP1 counts
                        // them from p1, so each end can ask for an alternating pattern anchored at
                        // itself.
                        int idxFromP0 = j - 1;
                        int idxFromP1 = (k - j) - 1;

                        bool p0SidePrefersInner = (idxFromP0 % 2 == 0);
                        bool p1SidePrefersInner = (idxFromP1 % 2 == 0);

                        bool useInner;
                        // A middle segment takes the pattern from whichever end is nearer, with a
                        // tie preferring inner. For L = 2000, j = 1 is nearer p0 with index 0,
                        // giving inner; j = 2 is nearer p0 with index 1, giving outer; j = 3 is
                        // nearer p1 with index 0, giving inner.
                        if (hasPrevSeg && hasNextSeg)
                        {
                            useInner = (Math.Abs(distFromP0 - distFromP1) <= Tol) ? (p0SidePrefersInner || p1SidePrefersInner) : (distFromP0 < distFromP1 ? p0SidePrefersInner : p1SidePrefersInner);
                        }
                        else if (hasPrevSeg) useInner = p0SidePrefersInner;
                        else if (hasNextSeg) useInner = p1SidePrefersInner;
                        else useInner = (j % 2 == 0);

                        interiorPts.Add(p0 + toL * distFromP0);
                        interiorIsInner.Add(useInner);
                    }

                    for (int t = 0; t < interiorPts.Count; t++)
                    {
                        var def = interiorIsInner[t] ? middleIn : middleOut;
                        var plane = MakePlane(interiorPts[t], dir);
                        list.Add(new Placement { Def = def, Plane = plane });
                    }
                }

                // The right end sits at the first point of the list; with Flip that is the last
                // point the user clicked.
                if (i == 0 && !skipRightCapPlacement)
                {
                    if (jctRightOverride != null)
                    {
                        // A junction override uses the stored plane of the replaced Mid block when
                        // one is given, rather than a plane built from the segment.
                        var pl = jctRightPlane ?? MakePlane(p0, dir);
                        list.Add(new Placement { Def = jctRightOverride, Plane = pl });
                    }
                    else
                    {
                        // The end takes the opposite variant to its neighbouring module. In the
                        // lone-segment example that module is outer, so the In end is chosen.
                        bool useInner = (interiorIsInner.Count > 0) ? !interiorIsInner[0] : false;
                        var def = useInner ? rightEndIn : rightEndOut;
                        var pl = MakePlane(p0, dir);
                        list.Add(new Placement { Def = def, Plane = pl });
                    }
                }

                if (i < lastSegIndex)
                {
                    // The corner uses this segment's direction at its end vertex. A missing corner
                    // definition falls back to the right-end In block.
                    var def = corner ?? rightEndIn; // フォールバック
                    var pl = MakePlane(p1, dir);
                    list.Add(new Placement { Def = def, Plane = pl });
                }
                else
                {
                    if (!skipLeftCapPlacement)
                    {
                        if (jctLeftOverride != null)
                        {
                            var pl = jctLeftPlane ?? MakePlane(p1, dir);
                            list.Add(new Placement { Def = jctLeftOverride, Plane = pl });
                        }
                        else
                        {
                            // Same rule as the right end, using the module nearest p1.
                            bool useInner = (interiorIsInner.Count > 0) ? !interiorIsInner[interiorIsInner.Count - 1] : false;
                            var def = useInner ? leftEndIn : leftEndOut;
                            var pl = MakePlane(p1, dir);
                            list.Add(new Placement { Def = def, Plane = pl });
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Only curve geometry inside each definition is drawn; other object types in the block are
        /// skipped in the preview.
        /// </summary>
        private static void DrawPlacements(GetPointDrawEventArgs e, List<Placement> placements)
        {
            foreach (var item in placements)
            {
                // Maps block-space WorldXY onto the placement plane, exactly as the insertion at
                // commit does.
                Transform xf = Transform.PlaneToPlane(Plane.WorldXY, item.Plane);
                var objs = item.Def.GetObjects();
                foreach (var ro in objs)
                {
                    if (ro == null) continue;
                    if (!(ro.Geometry is Curve crv)) continue;
                    // The duplicate is transformed so the definition's own geometry is left
                    // untouched.
                    var dup = crv.DuplicateCurve();
                    dup.Transform(xf);
                    // Alpha 160 of 255 gives the semi-transparent green wall preview.
                    e.Display.DrawCurve(dup, Color.FromArgb(160, 0, 255, 0));
                }
            }
        }

        /// <summary>
        /// Inserts each placement as an instance of its definition. Only ids of instances that were
        /// actually added get tagged and returned.
        /// </summary>
        private static List<Guid> AddPlacementsWithUserText(RhinoDoc doc, List<Placement> placements, double innerVal, double outerVal)
        {
            var ids = new List<Guid>(placements.Count);
            foreach (var item in placements)
            {
                Transform xf = Transform.PlaneToPlane(Plane.WorldXY, item.Plane);
                var guid = doc.Objects.AddInstanceObject(item.Def.Index, xf);
                if (guid != Guid.Empty)
                {
                    ids.Add(guid);
                    UpdateUserText(doc, guid, innerVal, outerVal);
                }
            }
            return ids;
        }

        /// <summary>
        /// Writes the two height keys onto an existing object; other user strings on it are kept.
        /// Values use invariant culture, matching how GetDocUserNumber parses them.
        /// </summary>
        private static void UpdateUserText(RhinoDoc doc, Guid id, double innerVal, double outerVal)
        {
            var obj = doc.Objects.Find(id);
            if (obj == null) return;
            // Attributes are edited on a copy and then committed with ModifyAttributes.
            var attrs = obj.Attributes.Duplicate();
            attrs.SetUserString(KeyInner, innerVal.ToString(System.Globalization.CultureInfo.InvariantCulture));
            attrs.SetUserString(KeyOuter, outerVal.ToString(System.Globalization.CultureInfo.InvariantCulture));
            doc.Objects.ModifyAttributes(id, attrs, true);
        }

        /// <summary>
        /// Builds a plane at basePt whose X axis follows xDir. A zero or invalid direction becomes
        /// world X.
        /// </summary>
        private static Plane MakePlane(Point3d basePt, Vector3d xDir)
        {
            Vector3d x = xDir;
            if (!x.IsValid || x.IsZero) x = Vector3d.XAxis;
            x.Unitize();

            // For a horizontal X this is X turned 90 degrees in plan, so the normal is world Z: X
            // = (1,0,0) gives Y = (0,1,0).
            Vector3d yRef = Vector3d.CrossProduct(Vector3d.ZAxis, x);
            // A vertical X makes Z x X zero, so a cross with world X is tried, then world Y as a
            // last resort.
            if (!yRef.IsValid || yRef.IsZero)
            {
                yRef = Vector3d.CrossProduct(Vector3d.XAxis, x);
                if (!yRef.IsValid || yRef.IsZero) yRef = Vector3d.YAxis;
            }
            yRef.Unitize();
            return new Plane(basePt, x, yRef);
        }
        // ==== Junction: ここから ====
        private enum JunctionResult
        {
            Success,
            Invalid,
            Cancel
        }

        /// <summary>
        /// State shared between junction selection, the placement calls and RevertJunctionIfNeeded.
        /// Enabled is true only after a successful swap.
        /// </summary>
        private sealed class JunctionState
        {
            public bool Enabled = false;
            public InstanceDefinition JctDef = null; // 3DPwall_JctLeft-N-N or -E-N
            public Plane JctPlane;
            public Guid PlacedJctId = Guid.Empty;
            /// <summary>
            /// -1 means no original block was recorded, so there is nothing to restore.
            /// </summary>
            public int OriginalDefIndex = -1;
            public Transform OriginalXform = Transform.Identity;
            public NameValueCollection OriginalUserStrings = new NameValueCollection();
        }

        /// <summary>
        /// Loops until the user picks an instance whose definition name starts with the Mid prefix,
        /// or backs out. It then replaces that instance in the document with the matching junction
        /// block, keeping its transform and user strings.
        /// </summary>
        private static JunctionResult SelectMidAndPrepareJunction(RhinoDoc doc, BlockRefs refs, JunctionState jct)
        {
            while (true)
            {
                var go = new GetObject();
                go.SetCommandPrompt("3DPwall_Mid* ブロックを選択してください");
                go.GeometryFilter = Rhino.DocObjects.ObjectType.InstanceReference;
                go.SubObjectSelect = false;
                var res = go.Get();
                // Any result other than a picked object, such as Escape, returns Cancel with the
                // document unchanged.
                if (res != GetResult.Object) return JunctionResult.Cancel;

                var inst = go.Object(0).Object() as InstanceObject;
                if (inst == null)
                {
                    RhinoApp.WriteLine("インスタンス参照を選んでください。");
                    // UIを初期化（選択をクリア）してリトライ
                    doc.Objects.UnselectAll();
                    doc.Views.Redraw();
                    continue;
                }
                var idef = inst.InstanceDefinition;
                if (idef == null)
                {
                    RhinoApp.WriteLine("インスタンス定義が取得できません。");
                    doc.Objects.UnselectAll();
                    doc.Views.Redraw();
                    continue;
                }

                string name = idef.Name ?? string.Empty;
                // 3DPwall_Mid で始まる名前ならOK（I/OやN/Eは不問）
                if (!name.StartsWith("3DPwall_Mid", StringComparison.OrdinalIgnoreCase))
                {
                    RhinoApp.WriteLine("対象外です。3DPwall_Mid* ブロックを選んでください。");
                    doc.Objects.UnselectAll();
                    doc.Views.Redraw();
                    continue;
                }

                // Names starting with Mid-E or Mid-B choose the -E- junction.
                bool isOutward = name.StartsWith("3DPwall_Mid-E", StringComparison.OrdinalIgnoreCase)
                                  || name.StartsWith("3DPwall_Mid-B", StringComparison.OrdinalIgnoreCase);
                var targetDef = isOutward ? refs.JctLeftOut : refs.JctLeftN;
                if (targetDef == null)
                {
                    RhinoApp.WriteLine("Junction ブロックが見つかりません（" + (isOutward ? BlockNames.JctLeftOut : BlockNames.JctLeftN) + "）。");
                    // The original block has not been touched yet, so cancelling here needs no
                    // revert.
                    return JunctionResult.Cancel;
                }

                // 既存参照の属性を退避
                var xf = inst.InstanceXform;
                // Mapping WorldXY through the instance transform gives the module's own plane; its
                // origin becomes the wall's start point.
                var modulePlane = Plane.WorldXY; modulePlane.Transform(xf);
                jct.OriginalDefIndex = idef.Index;
                jct.OriginalXform = xf;
                jct.OriginalUserStrings = inst.Attributes.GetUserStrings();
                doc.Objects.Delete(inst.Id, true);

                // 参照を Junction に差し替え
                var newId = doc.Objects.AddInstanceObject(targetDef.Index, xf);
                var rhObj = doc.Objects.FindId(newId);
                // User strings are copied only when the new object is found.
                if (rhObj != null)
                {
                    var attrs = rhObj.Attributes.Duplicate();
                    // コピー（キー列挙で安全にコピー）
                    foreach (var key in jct.OriginalUserStrings.AllKeys)
                    {
                        var val = jct.OriginalUserStrings[key];
                        attrs.SetUserString(key, val);
                    }
                    doc.Objects.ModifyAttributes(newId, attrs, true);
                }

                // These are set only after the swap, so a revert acts only when there is something
                // to undo.
                jct.Enabled = true;
                jct.JctDef = targetDef;
                jct.JctPlane = modulePlane;
                jct.PlacedJctId = newId;
                return JunctionResult.Success;
            }
        }

        /// <summary>
        /// Deletes the placed junction, if any, then re-adds the original definition at its saved
        /// transform with its saved user strings. The restored block has a new object id. Does
        /// nothing when no swap is recorded.
        /// </summary>
        private static void RevertJunctionIfNeeded(RhinoDoc doc, JunctionState jct)
        {
            if (!jct.Enabled) return;
            // 既に配置された Junction 参照を削除
            if (jct.PlacedJctId != Guid.Empty)
            {
                doc.Objects.Delete(jct.PlacedJctId, true);
                jct.PlacedJctId = Guid.Empty;
            }
            // 元のブロック参照を復元（位置・属性）
            if (jct.OriginalDefIndex >= 0)
            {
                var newId = doc.Objects.AddInstanceObject(jct.OriginalDefIndex, jct.OriginalXform);
                if (newId != Guid.Empty)
                {
                    var rhObj = doc.Objects.FindId(newId);
                    if (rhObj != null)
                    {
                        var attrs = rhObj.Attributes.Duplicate();
                        foreach (var key in jct.OriginalUserStrings.AllKeys)
                        {
                            var val = jct.OriginalUserStrings[key];
                            attrs.SetUserString(key, val);
                        }
                        doc.Objects.ModifyAttributes(newId, attrs, true);
                    }
                }
            }
            // Clearing Enabled makes a second call a no-op.
            jct.Enabled = false;
        }
        // ==== Junction: ここまで ====
    }
}
