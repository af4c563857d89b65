/*
 * Implements an interactive Rhino command that turns polylines picked in the XY plane into wall
 * outlines. For each polyline, the centreline is offset by half the column size to each side to
 * get the column lines. Those lines are offset further by the wall thickness to get the wall
 * faces, and the cap options decide whether the faces are extended and closed across each end.
 * Each finished polyline adds its closed wall loops to a wall list, its column band to a band
 * list, and gray outlines to a preview list. Nothing is written to the document until Enter is
 * pressed at a start-point prompt. Output then unions all wall loops, subtracts the unioned column
 * bands, and adds the result on the target layer, creating that layer path if needed.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MIVENIX.Commands
{
    /// <summary>
    /// Command class whose curve-building helpers are static and read the tolerance from the active
    /// document, falling back to 0.1 when no document is open.
    /// </summary>
    public class CreateTraditionalWall : Command
    {
        public override string EnglishName => "mivenixCreateTraditionalWall";

        /// <summary>
        /// Full layer path with "::" separators; EnsureLayerByFullPath creates each missing level
        /// when output runs.
        /// </summary>
        private const string LayerWall = "図面::平面図::壁";   // 目的レイヤー

        /// <summary>
        /// Distance under which consecutive picked points count as duplicates in ToPolylineCurve,
        /// and length under which ClosePairBand_Closed treats a curve as degenerate.
        /// </summary>
        private const double Tol = 1e-6;

        /// <summary>
        /// Runs an outer loop over polylines: each pass asks for a start point, then collects
        /// further points until Enter builds that polyline's walls and returns to the start prompt.
        /// Enter at the start prompt ends the loop and runs the output stage. Escape, or any other
        /// result at either prompt, returns immediately, so walls built so far are discarded
        /// because they exist only in the lists below.
        /// </summary>
        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            int colIndex = 0;        // 0:105x105, 1:90x90, 2:120x120, 3:Custom
            // Only read when Custom is selected; it keeps the last accepted value, so cancelling
            // the number prompt leaves Custom selected with the previous size.
            double colCustom = 105.0;

            int wallIndex = 0;       // 0:12.5, 1:15, 2:Custom
            // Only read when Custom is selected; a cancelled thickness prompt leaves the previous
            // value in use.
            double wallCustom = 12.5;

            // Cap settings persist across all polylines drawn in one run of the command.
            bool capStart = true;
            bool capEnd = true;

            // Only drawn as a preview in both point prompts; never added to the document.
            List<Curve> wallsCurves = new List<Curve>();   // 作成済みの壁線（灰色で表示）

            // One column band per finished polyline, subtracted only at output, so a later
            // polyline's columns can also cut wall lines of an earlier one.
            List<Curve> allBands = new List<Curve>();      // 柱の帯（壁から差し引く）

            // こちらは「作った壁全部」を保持（ここが目的レイヤーに出る）
            List<Curve> allWalls = new List<Curve>();

            // Set only by Enter at the start-point prompt; it breaks the outer loop into the
            // output stage.
            bool finished = false;

            while (true)
            {
                // ===== 1本目の点（Enter/右クリックで出力して終了、Esc は出力せずに中止） =====
                Point3d? firstPt = null;

                // Repeats after each option change until a point is picked, Enter is pressed, or
                // the get is cancelled.
                while (firstPt == null)
                {
                    // A new GetPoint each pass rebuilds the options with the current indices and
                    // toggle values, so the prompt always shows the live settings.
                    var gp = new GetPoint();
                    gp.SetCommandPrompt("次のポリラインの始点を指定（Enter=終了 / Column / Wall / CapStart / CapEnd）");
                    gp.AcceptNothing(true);

                    // Shows the outlines of polylines already finished in this run in translucent
                    // gray.
                    gp.DynamicDraw += (s, e) =>
                    {
                        foreach (var c in wallsCurves)
                        {
                            if (c == null) continue;
                            e.Display.DrawCurve(c, Color.FromArgb(160, 128, 128, 128), 1);
                        }
                    };

                    var colOptions = new[] { "105x105", "90x90", "120x120", "Custom" };
                    var wallOptions = new[] { "12．5mm", "15mm", "Custom" };

                    // The returned indices identify which option fired; they are compared with
                    // op.Index below.
                    int opIdxCol = gp.AddOptionList("Column", colOptions, colIndex);
                    int opIdxWall = gp.AddOptionList("Wall", wallOptions, wallIndex);

                    var toggleStart = new OptionToggle(capStart, "False", "True");
                    var toggleEnd = new OptionToggle(capEnd, "False", "True");
                    // Toggles are passed by ref; after Get returns an Option, CurrentValue holds
                    // the flipped value that is copied back below.
                    int opStart = gp.AddOptionToggle("CapStart", ref toggleStart);
                    int opEnd = gp.AddOptionToggle("CapEnd", ref toggleEnd);

                    var res = gp.Get();

                    if (res == GetResult.Nothing)
                    {
                        // Enterで終了
                        finished = true;
                        break;
                    }

                    if (res == GetResult.Option)
                    {
                        var op = gp.Option();
                        if (op != null)
                        {
                            if (op.Index == opIdxCol)
                            {
                                // Choosing Custom (index 3) immediately asks for a size from 1 to
                                // 1000000; cancelling keeps the previous colCustom.
                                colIndex = op.CurrentListOptionIndex;
                                if (colIndex == 3)
                                {
                                    if (PromptNumber("柱サイズ（mm）を入力", colCustom, 1, 1000000, out double cc))
                                        colCustom = cc;
                                }
                            }
                            else if (op.Index == opIdxWall)
                            {
                                wallIndex = op.CurrentListOptionIndex;
                                // Choosing Custom (index 2) asks for a thickness from 0.1 to
                                // 100000; cancelling keeps the previous wallCustom.
                                if (wallIndex == 2)
                                {
                                    if (PromptNumber("壁厚（mm）を入力", wallCustom, 0.1, 100000, out double ww))
                                        wallCustom = ww;
                                }
                            }
                            else if (op.Index == opStart)
                            {
                                capStart = toggleStart.CurrentValue;
                            }
                            else if (op.Index == opEnd)
                            {
                                capEnd = toggleEnd.CurrentValue;
                            }
                        }
                        // Loops again so the next GetPoint shows the updated option values.
                        continue;
                    }

                    if (res == GetResult.Point)
                    {
                        firstPt = gp.Point();
                        break;
                    }

                    // Any other result, such as Escape, ends the command with that result and
                    // outputs nothing.
                    return gp.CommandResult();
                }

                // Leaves the outer loop; the output below runs with whatever allWalls holds at
                // this point.
                if (finished) break;

                // ===== 以降（点追加→作図は必ずここから） =====
                List<Point3d> pts = new List<Point3d>();
                pts.Add(firstPt.Value);

                // Each pass adds a point, handles an option, or, on Enter, builds the walls for
                // pts and breaks back to the start-point prompt.
                while (true)
                {
                    var gp = new GetPoint();
                    gp.SetCommandPrompt("次の点を指定（Enter=確定 / Undo / Column / Wall / CapStart / CapEnd）");
                    gp.AcceptNothing(true);

                    gp.DynamicDraw += (s, e) =>
                    {
                        foreach (var c in wallsCurves)
                        {
                            if (c == null) continue;
                            e.Display.DrawCurve(c, Color.FromArgb(160, 128, 128, 128), 1);
                        }
                    };

                    var colOptions = new[] { "105x105", "90x90", "120x120", "Custom" };
                    var wallOptions = new[] { "12．5mm", "15mm", "Custom" };

                    int opIdxCol = gp.AddOptionList("Column", colOptions, colIndex);
                    int opIdxWall = gp.AddOptionList("Wall", wallOptions, wallIndex);

                    var toggleStart = new OptionToggle(capStart, "False", "True");
                    var toggleEnd = new OptionToggle(capEnd, "False", "True");
                    int opStart = gp.AddOptionToggle("CapStart", ref toggleStart);
                    int opEnd = gp.AddOptionToggle("CapEnd", ref toggleEnd);
                    // Undo is offered only here, because the first point comes from the start
                    // prompt.
                    int opUndo = gp.AddOption("Undo");

                    // Second handler, drawn after the gray one. It previews the rubber-band
                    // polyline to the cursor plus the column lines (green), the wall faces (blue)
                    // and the gray end-closing lines, using the same offsets and cap rules as the
                    // final build.
                    gp.DynamicDraw += (s, e) =>
                    {
                        var preview = new List<Point3d>(pts) { e.CurrentPoint };
                        e.Display.DrawPolyline(preview, Color.White, 2);

                        double col = GetColumnSize(colIndex, colCustom);
                        double wall = GetWallThk(wallIndex, wallCustom);

                        // With fewer than two distinct points, for example the cursor sitting on
                        // the only picked point, this is null and nothing beyond the white
                        // polyline is drawn.
                        Curve cl = ToPolylineCurve(preview);
                        if (cl == null) return;

                        // 中心線から片側ずつ
                        Curve L10 = OffsetSingle(cl, +col * 0.5);
                        // With the default 105 column, L10 and L11 lie 52.5 on either side of the
                        // centreline.
                        Curve L11 = OffsetSingle(cl, -col * 0.5);

                        // 柱線から壁厚ずつ
                        Curve L20 = OffsetSingle(L10, wall);
                        // Each face uses the same sign as the column line it starts from, so with
                        // a 12.5 wall the faces lie 65.0 from the centreline.
                        Curve L21 = OffsetSingle(L11, -wall);

                        // A capped end extends the faces by the wall thickness, for example 12.5,
                        // so the capping line runs outside the column end.
                        double extS = capStart ? wall : 0.0;
                        double extE = capEnd ? wall : 0.0;

                        // 開曲線だけ延長
                        if (!cl.IsClosed)
                        {
                            L20 = ExtendPerEndNoNewVertex(L20, extS, extE);
                            L21 = ExtendPerEndNoNewVertex(L21, extS, extE);
                        }

                        DrawCurve(e, L10, 0, 220, 0, 2);
                        DrawCurve(e, L11, 0, 220, 0, 2);
                        DrawCurve(e, L20, 0, 200, 255, 2);
                        DrawCurve(e, L21, 0, 200, 255, 2);

                        // 端部の閉じ線を描画（灰色線）
                        if (L10 == null || L11 == null || L20 == null || L21 == null) return;

                        // Matched copies pair corresponding ends, so each closing line joins the
                        // right two points.
                        MakeEndMatchingCopies(L10, L11, out Curve L10m, out Curve L11m);
                        MakeEndMatchingCopies(L20, L21, out Curve L20m, out Curve L21m);

                        // Closed or fully capped: lines go across the column pair and across the
                        // face pair at both ends, matching the loops from the ClosePairBand
                        // builders.
                        if (cl.IsClosed || (capStart && capEnd))
                        {
                            e.Display.DrawLine(L10m.PointAtStart, L11m.PointAtStart, Color.Gray, 1);
                            e.Display.DrawLine(L10m.PointAtEnd, L11m.PointAtEnd, Color.Gray, 1);
                            e.Display.DrawLine(L20m.PointAtStart, L21m.PointAtStart, Color.Gray, 1);
                            e.Display.DrawLine(L20m.PointAtEnd, L21m.PointAtEnd, Color.Gray, 1);
                        }
                        else
                        {
                            // No caps: each column line is tied to its own wall face at both ends,
                            // matching the two strips from CloseTwoCurvesAsBand.
                            if (!capStart && !capEnd)
                            {
                                e.Display.DrawLine(L10m.PointAtStart, L20m.PointAtStart, Color.Gray, 1);
                                e.Display.DrawLine(L11m.PointAtStart, L21m.PointAtStart, Color.Gray, 1);
                                e.Display.DrawLine(L10m.PointAtEnd, L20m.PointAtEnd, Color.Gray, 1);
                                e.Display.DrawLine(L11m.PointAtEnd, L21m.PointAtEnd, Color.Gray, 1);
                            }
                            else if (capStart)
                            {
                                e.Display.DrawLine(L10m.PointAtStart, L11m.PointAtStart, Color.Gray, 1);
                                e.Display.DrawLine(L20m.PointAtStart, L21m.PointAtStart, Color.Gray, 1);
                                e.Display.DrawLine(L10m.PointAtEnd, L20m.PointAtEnd, Color.Gray, 1);
                                e.Display.DrawLine(L11m.PointAtEnd, L21m.PointAtEnd, Color.Gray, 1);
                            }
                            else
                            {
                                e.Display.DrawLine(L10m.PointAtStart, L20m.PointAtStart, Color.Gray, 1);
                                e.Display.DrawLine(L11m.PointAtStart, L21m.PointAtStart, Color.Gray, 1);
                                e.Display.DrawLine(L10m.PointAtEnd, L11m.PointAtEnd, Color.Gray, 1);
                                e.Display.DrawLine(L20m.PointAtEnd, L21m.PointAtEnd, Color.Gray, 1);
                            }
                        }
                    };

                    var res = gp.Get();

                    if (res == GetResult.Point)
                    {
                        // The point is added, and the loop runs again so the preview includes it.
                        pts.Add(gp.Point());
                        continue;
                    }

                    if (res == GetResult.Option)
                    {
                        var op = gp.Option();
                        if (op != null)
                        {
                            if (op.Index == opUndo)
                            {
                                // The first point is never removed here, since it came from the
                                // start prompt.
                                if (pts.Count > 1)
                                {
                                    pts.RemoveAt(pts.Count - 1);
                                    doc.Views.Redraw();
                                }
                                else
                                {
                                    RhinoApp.WriteLine("取り消せる点がありません。");
                                }
                            }
                            else if (op.Index == opIdxCol)
                            {
                                colIndex = op.CurrentListOptionIndex;
                                if (colIndex == 3)
                                {
                                    if (PromptNumber("柱サイズ（mm）を入力", colCustom, 1, 1000000, out double cc))
                                        colCustom = cc;
                                }
                            }
                            else if (op.Index == opIdxWall)
                            {
                                wallIndex = op.CurrentListOptionIndex;
                                if (wallIndex == 2)
                                {
                                    if (PromptNumber("壁厚（mm）を入力", wallCustom, 0.1, 100000, out double ww))
                                        wallCustom = ww;
                                }
                            }
                            else if (op.Index == opStart)
                            {
                                capStart = toggleStart.CurrentValue;
                            }
                            else if (op.Index == opEnd)
                            {
                                capEnd = toggleEnd.CurrentValue;
                            }
                        }
                        continue;
                    }

                    // Anything but Enter here, for example Escape, returns at once, so no walls
                    // from this run are written.
                    if (res != GetResult.Nothing)
                        return gp.CommandResult();

                    // Enter with only the start point abandons this polyline and returns to the
                    // start prompt without adding anything.
                    if (pts.Count < 2)
                    {
                        RhinoApp.WriteLine("点が不足しています。");
                        break;
                    }

                    // When IsClosed holds, for example when the last point is picked on the first,
                    // the closed-band path is taken below.
                    Curve cl = ToPolylineCurve(pts);
                    if (cl == null)
                    {
                        RhinoApp.WriteLine("中心線の作成に失敗。");
                        // Breaking returns to the start prompt; only this polyline is dropped.
                        break;
                    }

                    double col = GetColumnSize(colIndex, colCustom);
                    double wall = GetWallThk(wallIndex, wallCustom);

                    // 中心線からの同距離オフセット
                    Curve L10 = OffsetSingle(cl, +col * 0.5);
                    Curve L11 = OffsetSingle(cl, -col * 0.5);
                    // A failed offset drops only this polyline and returns to the start prompt.
                    if (L10 == null || L11 == null)
                    {
                        RhinoApp.WriteLine("Line1生成失敗。");
                        break;
                    }

                    // 柱線から壁幅ずつ
                    Curve L20 = OffsetSingle(L10, +wall);
                    Curve L21 = OffsetSingle(L11, -wall);
                    if (L20 == null || L21 == null)
                    {
                        RhinoApp.WriteLine("Line2生成失敗。");
                        break;
                    }

                    // 向き/始点終点ズレ対策（同一コピーで整合）
                    MakeEndMatchingCopies(L10, L11, out Curve L10m, out Curve L11m);
                    MakeEndMatchingCopies(L20, L21, out Curve L20m, out Curve L21m);

                    // =========================
                    // Band / Wall 作成
                    // =========================
                    Curve band = cl.IsClosed ? ClosePairBand_Closed(L10m, L11m) : ClosePairBand_Aligned(L10m, L11m);
                    AddIfNotNull(allBands, band);

                    // Document tolerance for the per-polyline difference; the helpers read the
                    // same value through ActiveDoc.
                    double tol = doc.ModelAbsoluteTolerance;

                    if (cl.IsClosed)
                    {
                        // Same band as the one computed above; the outer band minus this band
                        // leaves the wall-thickness pieces.
                        Curve columnBand = ClosePairBand_Closed(L10m, L11m);
                        Curve outerBand = ClosePairBand_Closed(L20m, L21m);
                        AddIfNotNull(wallsCurves, columnBand);
                        AddIfNotNull(wallsCurves, outerBand);

                        if (columnBand != null && outerBand != null)
                        {
                            // The difference may return several pieces. When it returns nothing,
                            // no wall is recorded for this polyline, although its gray preview
                            // outlines are kept.
                            Curve[] wallPieces = Curve.CreateBooleanDifference(outerBand, columnBand, tol);
                            if (wallPieces != null && wallPieces.Length > 0)
                                allWalls.AddRange(wallPieces);
                        }
                    }
                    else
                    {
                        // Extension is applied to the matched copies, so start and end refer to
                        // the same ends on both faces.
                        double extS = capStart ? wall : 0.0;
                        double extE = capEnd ? wall : 0.0;

                        // Example: a centreline from (0,0) to (1000,0) with a 105 column, a 12.5
                        // wall and both caps gives a face from (0,65) to (1000,65), which becomes
                        // (-12.5,65) to (1012.5,65).
                        L20m = ExtendPerEndNoNewVertex(L20m, extS, extE);
                        L21m = ExtendPerEndNoNewVertex(L21m, extS, extE);

                        // Both caps: the outer band reaches one wall thickness past each column
                        // end, so subtracting the column band leaves wall around the columns on
                        // both sides and both ends.
                        if (capStart && capEnd)
                        {
                            Curve columnBand = ClosePairBand_Aligned(L10m, L11m);
                            Curve outerBand = ClosePairBand_Aligned(L20m, L21m);
                            AddIfNotNull(wallsCurves, columnBand);
                            AddIfNotNull(wallsCurves, outerBand);

                            if (columnBand != null && outerBand != null)
                            {
                                Curve[] wallPieces = Curve.CreateBooleanDifference(outerBand, columnBand, tol);
                                if (wallPieces != null && wallPieces.Length > 0)
                                    allWalls.AddRange(wallPieces);
                            }
                        }
                        else if (!capStart && !capEnd)
                        {
                            // No caps: two strips, each between a column line and its own wall
                            // face; they are already wall-only, so nothing is subtracted here.
                            Curve wallStrip0 = CloseTwoCurvesAsBand(L10m, L20m);
                            Curve wallStrip1 = CloseTwoCurvesAsBand(L11m, L21m);
                            AddIfNotNull(wallsCurves, wallStrip0);
                            AddIfNotNull(wallsCurves, wallStrip1);

                            AddIfNotNull(allWalls, wallStrip0);
                            AddIfNotNull(allWalls, wallStrip1);
                        }
                        else
                        {
                            // One cap: a single loop that is closed across the capped end and tied
                            // from column to face on each side at the other end.
                            Curve mixed = CloseMixedOneLoop(L10m, L11m, L20m, L21m, capStart, capEnd);
                            AddIfNotNull(wallsCurves, mixed);

                            AddIfNotNull(allWalls, mixed);
                        }
                    }

                    doc.Views.Redraw();

                    // Returns to the outer loop for the next start point; the settings carry over.
                    break;
                }
            }

            // ここから：出力（目的レイヤーに出すのは Wall のみ）
            int layerIndex = EnsureLayerByFullPath(doc, LayerWall);
            int added = 0;

            double outputTol = doc.ModelAbsoluteTolerance;

            // 壁を結合し、柱の帯を差し引く
            Curve[] wallsUnion = null;
            // The union merges overlapping wall loops from different polylines; an exception or an
            // empty result falls back to the separate loops.
            try { wallsUnion = Curve.CreateBooleanUnion(allWalls, outputTol); } catch { }

            if (wallsUnion == null || wallsUnion.Length == 0)
                wallsUnion = allWalls.ToArray();

            Curve[] bandsUnion = null;
            // If the band union throws or returns null, there are no bands to subtract, and the
            // walls pass through uncut.
            try { bandsUnion = Curve.CreateBooleanUnion(allBands, outputTol); } catch { }
            if (bandsUnion == null) bandsUnion = Array.Empty<Curve>();

            Curve[] finalLines = wallsUnion;
            // Cuts each column band out of every wall region in turn, so wall lines inside any
            // column are removed.
            if (bandsUnion.Length > 0)
                finalLines = BooleanDifferenceMany(finalLines.ToList(), bandsUnion.ToList(), outputTol);

            // Also reached when no wall was built at all; allWalls is then empty and zero curves
            // are added.
            if (finalLines == null || finalLines.Length == 0)
            {
                RhinoApp.WriteLine("2Dブーリアン失敗。個別壁を出力します。");
                finalLines = allWalls.ToArray();
            }

            // The count includes only curves the document accepted.
            added += AddCurves(doc, finalLines, layerIndex);

            doc.Views.Redraw();
            RhinoApp.WriteLine($"{added} 個の壁ラインを作成しました。");
            // Success is returned even when zero curves were added.
            return Rhino.Commands.Result.Success;
        }

        // =========================
        // Band closing
        // =========================

        private static Curve ClosePairBand_Aligned(Curve left, Curve right)
        {
            // Builds one closed loop from two open curves: left forward, a line across the far
            // ends, right backward, and a line across the near ends. It returns null unless the
            // first joined result is closed.
            if (left == null || right == null) return null;

            Curve L, R;
            // Flips right's copy if needed so both run the same way; otherwise the cross lines
            // would join diagonal ends and the loop would cross itself.
            MakeEndMatchingCopies(left, right, out L, out R);

            var segs = new List<Curve>();
            segs.Add(L.DuplicateCurve());
            segs.Add(new Line(L.PointAtEnd, R.PointAtEnd).ToNurbsCurve());
            segs.Add(Reverse(R.DuplicateCurve()));
            segs.Add(new Line(R.PointAtStart, L.PointAtStart).ToNurbsCurve());

            // Falls back to 0.1 when no document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.1;
            // preserveDirection keeps the segments in their given direction; only joined[0] is
            // used.
            var joined = Curve.JoinCurves(segs, tol, true);
            if (joined == null || joined.Length == 0) return null;

            var c = joined[0];
            return (c != null && c.IsClosed) ? c : null;
        }

        private static Curve ClosePairBand_Closed(Curve left, Curve right)
        {
            // Meant for closed pairs, for example the offsets of a closed centreline; open input
            // goes to the aligned builder. The loop uses the first half of each curve by arc
            // length: L from its start to its midpoint, a line to R's midpoint, R back to its
            // start, and a line back to L's start.
            if (left == null || right == null) return null;

            if (!left.IsClosed || !right.IsClosed)
                return ClosePairBand_Aligned(left, right);

            var L = left.DuplicateCurve();
            var R = right.DuplicateCurve();
            MakeEndMatchingCopies(L, R, out L, out R);

            double lenL = L.GetLength();
            double lenR = R.GetLength();
            // A zero-length curve can't be split by length.
            if (lenL <= Tol || lenR <= Tol) return null;

            // LengthParameter turns 0 and half the length into curve parameters; a failure returns
            // null rather than falling back.
            if (!L.LengthParameter(0.0, out double tL0)) return null;
            if (!L.LengthParameter(lenL * 0.5, out double tLm)) return null;

            if (!R.LengthParameter(0.0, out double tR0)) return null;
            if (!R.LengthParameter(lenR * 0.5, out double tRm)) return null;

            var Lseg = L.Trim(tL0, tLm);
            var Rseg = R.Trim(tR0, tRm);
            // If a trim fails, the aligned builder is used on the original curves.
            if (Lseg == null || Rseg == null)
                return ClosePairBand_Aligned(left, right);

            var segs = new List<Curve>();
            segs.Add(Lseg);
            segs.Add(new Line(L.PointAt(tLm), R.PointAt(tRm)).ToNurbsCurve());
            segs.Add(Reverse(Rseg));
            segs.Add(new Line(R.PointAt(tR0), L.PointAt(tL0)).ToNurbsCurve());

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.1;
            var joined = Curve.JoinCurves(segs, tol, true);
            if (joined == null || joined.Length == 0) return null;

            var c = joined[0];
            return (c != null && c.IsClosed) ? c : null;
        }

        // capStart/capEnd: true=帯に含める, false=繋がない
        private static Curve CloseMixedOneLoop(Curve a1, Curve b1, Curve a2, Curve b2, bool capStart, bool capEnd)
        {
            // a1 and b1 are the column lines, and a2 and b2 are their wall faces, all
            // direction-matched by the caller. The loop crosses the capped end twice, once between
            // the faces and once between the column lines, and closes each side at the other end
            // with a short tie from column line to face.
            var segs = new List<Curve>();

            if (capStart && !capEnd)
            {
                segs.Add(a1.DuplicateCurve());
                segs.Add(new Line(a1.PointAtEnd, a2.PointAtEnd).ToNurbsCurve());
                segs.Add(Reverse(a2.DuplicateCurve()));
                segs.Add(new Line(a2.PointAtStart, b2.PointAtStart).ToNurbsCurve());

                segs.Add(b2.DuplicateCurve());
                segs.Add(new Line(b2.PointAtEnd, b1.PointAtEnd).ToNurbsCurve());
                segs.Add(Reverse(b1.DuplicateCurve()));
                segs.Add(new Line(b1.PointAtStart, a1.PointAtStart).ToNurbsCurve());
            }
            else if (!capStart && capEnd)
            {
                segs.Add(a1.DuplicateCurve());
                segs.Add(new Line(a1.PointAtEnd, b1.PointAtEnd).ToNurbsCurve());
                segs.Add(Reverse(b1.DuplicateCurve()));
                segs.Add(new Line(b1.PointAtStart, b2.PointAtStart).ToNurbsCurve());

                segs.Add(b2.DuplicateCurve());
                segs.Add(new Line(b2.PointAtEnd, a2.PointAtEnd).ToNurbsCurve());
                segs.Add(Reverse(a2.DuplicateCurve()));
                segs.Add(new Line(a2.PointAtStart, a1.PointAtStart).ToNurbsCurve());
            }
            else
            {
                // Both-capped and uncapped cases return null; the caller uses the other builders
                // for those.
                return null;
            }

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.1;
            var joined = Curve.JoinCurves(segs, tol, true);
            if (joined == null || joined.Length == 0) return null;

            var c = joined[0];
            return (c != null && c.IsClosed) ? c : null;
        }

        private static Curve CloseTwoCurvesAsBand(Curve inner, Curve outer)
        {
            // The loop runs inner forward, across the far ends, outer backward, and across the
            // near ends; both curves must run the same direction, or the loop crosses itself.
            if (inner == null || outer == null) return null;

            var segs = new List<Curve>();
            segs.Add(inner.DuplicateCurve());
            segs.Add(new Line(inner.PointAtEnd, outer.PointAtEnd).ToNurbsCurve());
            segs.Add(Reverse(outer.DuplicateCurve()));
            segs.Add(new Line(outer.PointAtStart, inner.PointAtStart).ToNurbsCurve());

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.1;
            var joined = Curve.JoinCurves(segs, tol, true);
            if (joined == null || joined.Length == 0) return null;

            var c = joined[0];
            return (c != null && c.IsClosed) ? c : null;
        }

        // =========================
        // Helpers
        // =========================

        private static Curve OffsetSingle(Curve src, double dist)
        {
            // Offsets in the world XY plane with sharp corners; the sign picks the side relative
            // to the curve's direction.
            if (src == null) return null;

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.1;
            var res = src.Offset(Plane.WorldXY, dist, tol, CurveOffsetCornerStyle.Sharp);

            if (res == null || res.Length == 0) return null;

            // 念のため Join で1本化
            var joined = Curve.JoinCurves(res, tol, true);
            // If joining fails, the first raw offset piece is used.
            if (joined == null || joined.Length == 0) return res[0];

            return joined[0];
        }

        private static Curve ExtendPerEndNoNewVertex(Curve c, double startAmount, double endAmount)
        {
            // Lengthens both ends along their end directions. For polylines the end vertices are
            // moved instead of adding segments, so the vertex count stays the same; other curve
            // types get a straight-line Extend.
            if (c == null) return null;

            if (c is PolylineCurve pl && pl.TryGetPolyline(out Polyline p) && p.Count >= 2)
            {
                var p0 = p[0];
                var p1 = p[1];
                var pN_1 = p[p.Count - 2];
                var pN = p[p.Count - 1];

                if (startAmount > 0.0)
                {
                    // The second vertex toward the first points away from the curve at its start.
                    Vector3d v = p0 - p1; // 外向き
                    // When the first two vertices coincide there is no direction, so that end is
                    // left as is.
                    if (!v.IsZero)
                    {
                        v.Unitize();
                        p0 = p0 + (v * startAmount);
                    }
                }

                if (endAmount > 0.0)
                {
                    Vector3d v = pN - pN_1;
                    if (!v.IsZero)
                    {
                        v.Unitize();
                        pN = pN + (v * endAmount);
                    }
                }

                p[0] = p0;
                p[p.Count - 1] = pN;

                // Built from the edited copy; the input curve isn't changed.
                return new PolylineCurve(p);
            }

            Curve outC = c.DuplicateCurve();
            if (startAmount > 0.0)
                outC = outC.Extend(CurveEnd.Start, startAmount, CurveExtensionStyle.Line) ?? outC;
            if (endAmount > 0.0)
                outC = outC.Extend(CurveEnd.End, endAmount, CurveExtensionStyle.Line) ?? outC;

            return outC;
        }

        private static void MakeEndMatchingCopies(Curve left, Curve right, out Curve leftOut, out Curve rightOut)
        {
            // Works on copies and reverses right's copy when pairing start-to-end is shorter than
            // start-to-start. Example: left (0,0)->(10,0) and right (10,5)->(0,5) give d1 = 11.18
            // + 11.18 = 22.36 and d2 = 5 + 5 = 10, so right is reversed and both start near x = 0.
            leftOut = left?.DuplicateCurve();
            rightOut = right?.DuplicateCurve();
            // With a null input the copies are returned unmatched, the missing one as null.
            if (leftOut == null || rightOut == null) return;

            var d1 = leftOut.PointAtStart.DistanceTo(rightOut.PointAtStart) + leftOut.PointAtEnd.DistanceTo(rightOut.PointAtEnd);
            var d2 = leftOut.PointAtStart.DistanceTo(rightOut.PointAtEnd) + leftOut.PointAtEnd.DistanceTo(rightOut.PointAtStart);
            if (d2 < d1) rightOut.Reverse();
        }

        private static Curve ToPolylineCurve(IList<Point3d> pts)
        {
            // Skips invalid points and points within Tol of the last kept one; for example, picks
            // (0,0), (0,0), (100,0) give a two-point line.
            var dst = new List<Point3d>();
            Point3d? last = null;

            foreach (var p in pts)
            {
                if (!p.IsValid) continue;
                if (last != null && last.Value.DistanceTo(p) < Tol) continue;
                dst.Add(p);
                last = p;
            }

            // Fewer than two distinct points gives null, which the callers treat as no centreline.
            if (dst.Count < 2) return null;

            return new Polyline(dst).ToPolylineCurve();
        }

        private static double GetColumnSize(int idx, double custom)
        {
            // Index 3, or any index outside 0 to 2, returns the custom size.
            switch (idx)
            {
                case 0: return 105.0;
                case 1: return 90.0;
                case 2: return 120.0;
                default: return custom;
            }
        }

        private static double GetWallThk(int idx, double custom)
        {
            // Index 2, or any index outside 0 and 1, returns the custom thickness.
            switch (idx)
            {
                case 0: return 12.5;
                case 1: return 15.0;
                default: return custom;
            }
        }

        private static int EnsureLayerByFullPath(RhinoDoc doc, string fullPath)
        {
            // An existing full path is reused as is.
            int idx = doc.Layers.FindByFullPath(fullPath, -1);
            if (idx >= 0) return idx;

            // Walks the path one level at a time, finding or creating each layer under the
            // previous level's id.
            var parts = fullPath.Split(new[] { "::" }, StringSplitOptions.None);
            Guid parent = Guid.Empty;
            string accum = "";

            for (int i = 0; i < parts.Length; i++)
            {
                var name = (parts[i] ?? "").Trim();
                // Empty levels, for example from a doubled separator, are skipped.
                if (string.IsNullOrEmpty(name)) continue;

                accum = (i == 0) ? name : (accum + "::" + name);

                int partIdx = doc.Layers.FindByFullPath(accum, -1);
                if (partIdx >= 0)
                {
                    parent = doc.Layers[partIdx].Id;
                    continue;
                }

                var layer = new Layer { Name = name };
                if (parent != Guid.Empty)
                    layer.ParentLayerId = parent;

                int newIdx = doc.Layers.Add(layer);
                // Stops with -1 if the document refuses to add a layer.
                if (newIdx < 0) return -1;

                parent = doc.Layers[newIdx].Id;
            }

            // Looks up the full path again to return the index of the deepest level.
            return doc.Layers.FindByFullPath(fullPath, -1);
        }

        private static bool PromptNumber(string prompt, double current, double min, double max, out double value)
        {
            // value keeps the current number unless a number is actually entered; both limits are
            // inclusive.
            value = current;

            var gn = new GetNumber();
            gn.SetCommandPrompt(prompt);
            gn.SetDefaultNumber(current);
            gn.SetLowerLimit(min, true);
            gn.SetUpperLimit(max, true);

            // Any result other than a number returns false, and the callers keep their old value.
            if (gn.Get() != GetResult.Number) return false;

            value = gn.Number();
            return true;
        }

        private static int AddCurves(RhinoDoc doc, Curve[] curves, int layerIndex)
        {
            // Adds each non-null curve, then moves it onto layerIndex by changing its attributes;
            // a negative index leaves it on the current layer. The count includes curves whose
            // layer change did not happen.
            int cnt = 0;
            foreach (var c in curves)
            {
                if (c == null) continue;
                var id = doc.Objects.AddCurve(c);
                if (id == Guid.Empty) continue;

                cnt++;

                if (layerIndex >= 0)
                {
                    var ro = doc.Objects.FindId(id);
                    if (ro != null)
                    {
                        var atts = ro.Attributes.Duplicate();
                        atts.LayerIndex = layerIndex;
                        // The final true asks for the change to be made quietly.
                        doc.Objects.ModifyAttributes(id, atts, true);
                    }
                }
            }
            return cnt;
        }

        private static void DrawCurve(GetPointDrawEventArgs e, Curve c, int r, int g, int b, int thickness)
        {
            // Null curves from failed preview offsets are skipped; alpha 220 keeps the lines
            // slightly translucent.
            if (c == null) return;
            e.Display.DrawCurve(c, Color.FromArgb(220, r, g, b), thickness);
        }

        private static Curve Reverse(Curve c)
        {
            // Reverses in place and returns the same object, so callers pass duplicates to keep
            // their originals unchanged.
            c.Reverse();
            return c;
        }

        private static void AddIfNotNull(List<Curve> dst, Curve c)
        {
            if (c != null) dst.Add(c);
        }

        private static Curve[] BooleanDifferenceMany(List<Curve> curvesA, List<Curve> curvesB, double tol)
        {
            // Unions A and B again, then removes each B region from every A piece in turn; a piece
            // whose difference comes back empty or null is kept unchanged. Example: one wall loop
            // and two bands give the loop minus the first band, and then those pieces minus the
            // second.
            if (curvesA == null || curvesA.Count == 0) return Array.Empty<Curve>();

            var unionA = Curve.CreateBooleanUnion(curvesA, tol);

            var A = new List<Curve>();
            if (unionA != null && unionA.Length > 0) A.AddRange(unionA);
            else A.AddRange(curvesA);

            var B = new List<Curve>();
            if (curvesB != null && curvesB.Count > 0)
            {
                var unionB = Curve.CreateBooleanUnion(curvesB, tol);
                if (unionB != null && unionB.Length > 0) B.AddRange(unionB);
                else B.AddRange(curvesB);
            }

            foreach (var b in B)
            {
                var next = new List<Curve>();
                foreach (var a in A)
                {
                    var diff = Curve.CreateBooleanDifference(a, b, tol);
                    if (diff != null && diff.Length > 0) next.AddRange(diff);
                    else next.Add(a);
                }
                // The pieces cut by this band become the input for the next band.
                A = next;
            }

            return A.ToArray();
        }
    }
}
