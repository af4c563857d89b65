/*
 * Labels a room with its area: a closed curve is drawn as a two-corner rectangle, a three-point
 * rectangle or a clicked polyline, or an existing closed curve is picked. The curve is rejected if
 * its area is near zero. While a semi-modal options dialog is open, the curve is previewed through
 * a DrawForeground handler using the _previewCurve and _previewActive fields. After OK, the curve
 * is added to a reference layer and a text entity is placed at its centroid. The text holds
 * %<Area(...)>% fields bound to that curve's id, so Rhino computes the shown values from the
 * document curve. The label can optionally show a room name and extra units.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using MIVENIX.Forms;
using MIVENIX.Utilities;
using TextJustification = Rhino.Geometry.TextJustification;


namespace MIVENIX.Commands
{
    public sealed class LabelRoomArea : Command
    {
        // 係数
        private const double TatamiFactor = 0.603792; // ㎡→畳
        /// <summary>
        /// Both factors multiply an area in square meters; for example 10 m² gives 6.03792 畳 and
        /// 3.025 坪.
        /// </summary>
        private const double TsuboFactor = 0.3025;   // ㎡→坪

        // 出力先レイヤー（無ければ作成）
        private const string TextLayerPath = "図面::平面図::寸法,文字::文字";
        private const string CurveLayerPath = "図面::平面図::通芯,補助線::面積基準線";

        // ---------------- プレビュー用 ----------------
        private Curve _previewCurve;
        private bool _previewActive;

        public override string EnglishName => "mivenixLabelRoomArea";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 作成方法
            var goOpt = new GetOption();
            goOpt.SetCommandPrompt("閉じた曲線の作成/選択方法を選んでください");
            int idxTwo = goOpt.AddOption("2点");
            int idxThree = goOpt.AddOption("3点");
            int idxPoly = goOpt.AddOption("ポリライン");
            int idxPick = goOpt.AddOption("選択");

            // Escape or any result other than choosing a method cancels the command.
            if (goOpt.Get() != GetResult.Option) return Result.Cancel;
            var opt = goOpt.Option();

            Curve workCurve = null;

            // 作成/選択
            if (opt.Index == idxTwo) workCurve = CreateRectByDiagonal(doc);
            else if (opt.Index == idxThree) workCurve = CreateRectBy3Points(doc);
            else if (opt.Index == idxPoly) workCurve = CreateClosedPolyline(doc);
            else if (opt.Index == idxPick) workCurve = PickExistingClosedCurve(doc);

            // Each creator returns null when the user aborts, which also ends up here.
            if (workCurve == null || !workCurve.IsClosed)
            {
                RhinoApp.WriteLine("閉じた曲線を取得できませんでした。");
                return Result.Failure;
            }

            // 面積（m²）
            if (!workCurve.TryGetPlane(out Plane plane))
            {
                // For a non-planar curve, area properties are computed here, and a null result
                // ends the command with Failure.
                var tmp = AreaMassProperties.Compute(workCurve);
                if (tmp == null)
                {
                    RhinoApp.WriteLine("面積を算出できませんでした。");
                    return Result.Failure;
                }
                plane = new Plane(tmp.Centroid, Vector3d.ZAxis);
            }

            var amp = AreaMassProperties.Compute(workCurve);
            // A null result counts as zero area, so degenerate shapes such as collinear points
            // stop here.
            if ((amp != null ? amp.Area : 0.0) <= doc.ModelAbsoluteTolerance)
            {
                RhinoApp.WriteLine("面積が0に近いため処理を中断しました。");
                return Result.Failure;
            }

            // The area centroid becomes the label's anchor point.
            Point3d textPoint = amp != null ? amp.Centroid : Point3d.Origin;

            // ダイアログ表示
            StartPreview(workCurve);
            var dlg = new RoomAreaOptionsDialog(doc);
            dlg.ShowSemiModal(doc, RhinoEtoApp.MainWindow);
            StopPreview();

            if (!dlg.Result)
            {
                RhinoApp.WriteLine("キャンセルされました。");
                return Result.Cancel;
            }

            bool showRoomName = dlg.ShowRoomName;
            string roomName = dlg.RoomName ?? string.Empty;
            string mainUnit = dlg.MainUnit;
            var subUnits = dlg.SubUnits;
            bool stacked = (dlg.LayoutDirection == RoomAreaOptionsDialog.Direction.Vertical);
            Guid selectedDimStyleId = dlg.SelectedDimStyleId;

            // A room name is required only when it is set to be shown.
            if (showRoomName && string.IsNullOrWhiteSpace(roomName))
            {
                RhinoApp.WriteLine("部屋名が空です。");
                return Result.Cancel;
            }
            if (string.IsNullOrEmpty(mainUnit))
            {
                RhinoApp.WriteLine("メイン表記が未選択です。");
                return Result.Cancel;
            }

            // レイヤー確保
            int layerText = LayerHelper.EnsureLayer(doc, TextLayerPath);
            int layerCurve = LayerHelper.EnsureLayer(doc, CurveLayerPath);

            // 曲線を出力（面積基準線）
            var attCurve = new ObjectAttributes { LayerIndex = layerCurve };
            // The curve must be in the document because the Area fields below refer to it by id.
            Guid curveId = doc.Objects.AddCurve(workCurve, attCurve);
            if (curveId == Guid.Empty)
                RhinoApp.WriteLine("曲線の出力に失敗しました。");

            // %< Area("curveId","Meters") >% を unit で分岐（主 + 副）
            string mainExprRaw = BuildAreaExpressionRaw(curveId, mainUnit);
            var extras = new List<string>();
            // Duplicate sub-units and any unit equal to the main unit are dropped, and each
            // remaining unit is wrapped in parentheses; for example, main ㎡ with subs 畳, 畳, 坪 adds
            // two extras.
            foreach (var u in subUnits.Distinct())
            {
                if (string.IsNullOrEmpty(u) || u == mainUnit) continue;
                extras.Add($"({BuildAreaExpressionRaw(curveId, u)})");
            }

            // 要素の並びを決める
            var parts = new List<string>();
            if (showRoomName) parts.Add(roomName);
            parts.Add(mainExprRaw);
            parts.AddRange(extras);

            // Vertical layout puts one element per line; otherwise elements are joined by two
            // spaces, for example "Name  %<…>% ㎡  (%<…>% 坪)".
            string displayText = stacked
                ? string.Join(Environment.NewLine, parts)
                : string.Join("  ", parts);

            // 文字スタイル（選択があればそれ、なければカレント）
            var dimStyle = doc.DimStyles.FindId(selectedDimStyleId) ?? doc.DimStyles.Current;

            // テキスト作成
            var textPlane = new Plane(textPoint, Plane.WorldXY.XAxis, Plane.WorldXY.YAxis);

            var te = new TextEntity()
            {
                PlainText = displayText,
                Plane = textPlane,
                DimensionStyleId = dimStyle.Id
            };


            te.Justification = TextJustification.MiddleCenter;

            var attText = new ObjectAttributes { LayerIndex = layerText, Name = "RoomAreaLabel" };

            Guid textId = doc.Objects.AddText(te, attText);
            if (textId == Guid.Empty)
                RhinoApp.WriteLine("テキストの出力に失敗しました。");


            doc.Views.Redraw();
            RhinoApp.WriteLine("面積表記を配置しました。");
            return Result.Success;
        }

        // ---- 表示<->計算 変換（Area(Guid,"Meters") を unit で分岐・RAW文字列） ----
        private static string BuildAreaExpressionRaw(Guid id, string unit)
        {
            var inv = CultureInfo.InvariantCulture;
            // Invariant formatting keeps the factor written with a period, for example 0.3025
            // rather than 0,3025, so the field expression parses the same in every locale.
            string baseExpr = $"Area(\"{id.ToString()}\",\"Meters\")"; // ASCII quotes

            if (unit == "㎡")
                return $"%<{baseExpr}>% ㎡";
            if (unit == "畳")
                return $"%<{baseExpr}*{TatamiFactor.ToString("G", inv)}>% 畳";
            if (unit == "坪")
                return $"%<{baseExpr}*{TsuboFactor.ToString("G", inv)}>% 坪";

            // フォールバック（未知の単位は㎡として扱う）
            return $"%<{baseExpr}>%";
        }

        // ---- 閉曲線を作る/選ぶ ----

        private Curve CreateRectByDiagonal(RhinoDoc doc)
        {
            // The rectangle is axis-aligned: corner 2 takes the first point's Z and corner 4 takes
            // the second point's Z.
            if (RhinoGet.GetPoint("第1対角点を指示", false, out Point3d p1) != Result.Success)
                return null;

            var gp2 = new GetPoint();
            gp2.SetCommandPrompt("反対側の対角点を指示");
            gp2.DynamicDraw += (s, e) =>
            {
                var p2 = e.CurrentPoint;
                var poly = new Polyline(new[]
                {
                    p1, new Point3d(p2.X, p1.Y, p1.Z), p2, new Point3d(p1.X, p2.Y, p2.Z), p1
                });
                e.Display.DrawPatternedPolyline(poly, Color.Red, 255, 1, true);
            };
            if (gp2.Get() != GetResult.Point) return null;

            var p = gp2.Point();
            var poly2 = new Polyline(new[]
            {
                p1, new Point3d(p.X, p1.Y, p1.Z), p, new Point3d(p1.X, p.Y, p.Z), p1
            });
            return new PolylineCurve(poly2);
        }


        /// <summary>
        /// The third point sets the second side through its offset from p2 with the part along
        /// p1→p2 removed; p1 (0,0), p2 (10,0), p3 (12,5) gives t = 20, an offset of (0,5), and the
        /// corners (0,0), (10,0), (10,5), (0,5).
        /// </summary>
        private Curve CreateRectBy3Points(RhinoDoc doc)
        {
            // 1点目
            if (RhinoGet.GetPoint("1点目を指示", false, out Point3d p1) != Result.Success)
                return null;

            // 2点目
            var gp2 = new GetPoint();
            gp2.SetCommandPrompt("2点目（隣接の角）を指示");
            gp2.DynamicDraw += (s, e) =>
            {
                var p2 = e.CurrentPoint;
                var poly = new Polyline(new[] { p1, p2 });
                e.Display.DrawPatternedPolyline(poly, Color.Red, 255, 1, true);
            };
            if (gp2.Get() != GetResult.Point) return null;
            var p2 = gp2.Point();

            // 3点目（高さ）
            var gp3 = new GetPoint();
            gp3.SetCommandPrompt("3点目（高さ方向）を指示");
            gp3.DynamicDraw += (s, e) =>
            {
                var p3 = e.CurrentPoint;

                // p1→p2 を基軸、p2→p3 を基軸に対して垂直成分で取る
                var axis = p2 - p1;                 // 基準ベクトル
                var v = p3 - p2;                    // 高さ方向の候補
                Vector3d vPerp;
                if (axis.SquareLength > RhinoMath.ZeroTolerance)
                {
                    double t = v * axis;
                    vPerp = v - (t / axis.SquareLength) * axis;  // 必ず axis に直交

                    // p3 が p1→p2 の直線上にあると直交成分が 0 になるためのフォールバック
                    if (vPerp.IsTiny()) vPerp = v;
                }
                else
                {
                    vPerp = v;
                }

                var p4 = p1 + vPerp;
                var p5 = p2 + vPerp;
                var poly = new Polyline(new[] { p1, p2, p5, p4, p1 });
                e.Display.DrawPatternedPolyline(poly, Color.Red, 255, 1, true);
            };
            if (gp3.Get() != GetResult.Point) return null;
            var p3 = gp3.Point();

            // 直交化して4点目
            var axis2 = p2 - p1;
            var rawOffset = p3 - p2;
            Vector3d perpOffset;

            // Repeats the preview math so the final rectangle matches what was drawn.
            if (axis2.SquareLength > RhinoMath.ZeroTolerance)
            {
                double t2 = rawOffset * axis2;
                perpOffset = rawOffset - (t2 / axis2.SquareLength) * axis2; // Gram-Schmidt
                if (perpOffset.IsTiny()) perpOffset = rawOffset;               // フォールバック
            }
            else
            {
                perpOffset = rawOffset;
            }

            var p4b = p1 + perpOffset;
            var p5b = p2 + perpOffset;
            var polyg = new Polyline(new[] { p1, p2, p5b, p4b, p1 });
            return new PolylineCurve(polyg);
        }


        private Curve CreateClosedPolyline(RhinoDoc doc)
        {
            var pts = new List<Point3d>();
            RhinoApp.WriteLine("頂点を順にクリック。Enterで終了。");

            // A fresh GetPoint is made for each vertex; Enter ends input, and any other non-point
            // result aborts with null.
            while (true)
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt(pts.Count == 0 ? "1点目" : "次の点（Enterで確定）");
                gp.AcceptNothing(true);
                gp.DynamicDraw += (s, e) =>
                {
                    // Once two points exist, the preview also closes back to the first point.
                    if (pts.Count > 0)
                    {
                        var tmp = new List<Point3d>(pts.Count + 2);
                        tmp.AddRange(pts);
                        tmp.Add(e.CurrentPoint);
                        if (pts.Count >= 2) tmp.Add(pts[0]);
                        var poly = new Polyline(tmp);
                        e.Display.DrawPatternedPolyline(poly, Color.Red, 255, 1, true);
                    }
                };

                var res = gp.Get();
                if (res == GetResult.Nothing) break; // Enterで確定
                if (res != GetResult.Point) return null;
                pts.Add(gp.Point());
            }

            // Fewer than three vertices cannot enclose an area, so null is returned and the
            // command reports failure.
            if (pts.Count < 3) return null;

            // 始点に戻して閉曲線化
            pts.Add(pts[0]);
            var pl2 = new Polyline(pts);
            return new PolylineCurve(pl2);
        }

        private Curve PickExistingClosedCurve(RhinoDoc doc)
        {
            var go = new GetObject();
            go.SetCommandPrompt("閉曲線を1本選択");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.Get();
            // Anything but a completed selection, such as Escape, returns null.
            if (go.CommandResult() != Result.Success) return null;

            var crv = go.Object(0)?.Curve();
            if (crv == null || !crv.IsClosed) return null;

            // 幾何をコピー
            return crv.DuplicateCurve();
        }

        // ---- プレビュー ----

        private void StartPreview(Curve c)
        {
            // Unsubscribes any previous handler first, so OnDrawPreview is never attached twice.
            StopPreview();
            _previewCurve = c;
            _previewActive = true;

            // DrawForeground is a static event, so the handler keeps drawing in every view until
            // StopPreview detaches it.
            DisplayPipeline.DrawForeground += OnDrawPreview;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private void StopPreview()
        {
            // The flag makes repeated calls do nothing once the preview is off.
            if (_previewActive)
            {
                DisplayPipeline.DrawForeground -= OnDrawPreview;
                _previewActive = false;
                _previewCurve = null;
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        private void OnDrawPreview(object sender, DrawEventArgs e)
        {
            if (!_previewActive || _previewCurve == null) return;

            var poly = ToPreviewPolyline(_previewCurve);
            if (poly == null || poly.Count <= 1) return;

            // 点線（赤）で表示
            e.Display.DrawPatternedPolyline(poly, Color.Red, 255, 1, true);
        }

        /// <summary>
        /// Curves that are polylines are drawn exactly; others are sampled at equal arc length with
        /// at least 16 segments and one more segment per 100 model units, so a length of 5000 gives
        /// 50 segments and 51 points.
        /// </summary>
        private Polyline ToPreviewPolyline(Curve c)
        {
            // ポリライン化できるならそのまま
            if (c.TryGetPolyline(out Polyline pl)) return pl;

            // それ以外は長さに応じて分割
            double len = c.GetLength();
            if (len <= RhinoMath.ZeroTolerance) return null;

            int segs = Math.Max(16, (int)(len / 100.0)); // 100mm 目安（好みで調整）
            var pts = new List<Point3d>(segs + 1);
            for (int i = 0; i <= segs; i++)
            {
                // Samples whose length parameter cannot be found are skipped; fewer than two
                // remaining points draw nothing.
                if (c.LengthParameter(len * i / segs, out double t))
                    pts.Add(c.PointAt(t));
            }
            if (pts.Count < 2) return null;
            return new Polyline(pts);
        }
    }
}
