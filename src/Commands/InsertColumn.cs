/*
 * Places column footprints one click at a time: each is a closed rectangle on a column layer plus
 * its two diagonals on a hatch layer. RunCommand first makes sure both layers exist through
 * EnsureLayerByFullPath, then loops on point input. The size, custom width and height, rotate
 * toggle and last angle are kept in locals across passes. With RotateMode on, each click is
 * followed by an angle prompt before PlaceOnePillar adds the three objects. Their ids are pushed
 * on a stack, and the Undo option pops the newest entry and deletes its objects.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Display;

namespace MIVENIX.Commands
{
    public class InsertColumn : Command
    {
        // 必要ならご自身のレイヤー名に変更
        private const string LayerPillar = "図面::平面図::柱";
        private const string LayerHatch = "図面::平面図::ハッチ";

        public override string EnglishName => "mivenixInsertColumn";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // レイヤー確保
            int layerPillar = EnsureLayerByFullPath(doc, LayerPillar);
            int layerHatch = EnsureLayerByFullPath(doc, LayerHatch);
            // EnsureLayerByFullPath returns -1 when a layer cannot be added, so both layers must
            // resolve before any geometry is made.
            if (layerPillar < 0 || layerHatch < 0)
            {
                RhinoApp.WriteLine("レイヤーの作成/取得に失敗しました。");
                return Result.Failure;
            }

            // 状態（オプション保持）
            int sizeIndex = 1; // 0:90, 1:105, 2:120, 3:Custom
            // These persist across loop passes and seed the OptionDouble controls each time, so
            // Custom values survive re-prompting; the controls accept 1 to 1e9.
            double customWidth = 105.0, customHeight = 105.0;
            bool rotateMode = false; // Off
            // Starts at 0, so pressing Enter at the first angle prompt places an unrotated column.
            double lastAngleDeg = 0.0; // 直近の回転角（RMB再利用用）

            // One entry per placement holding its rectangle and diagonal ids; Undo removes the
            // newest placement first.
            var undoStack = new Stack<(Guid rect, Guid d1, Guid d2)>();

            GetPoint gp;
            GetResult res;

            // The GetPoint is rebuilt every pass because its option set depends on sizeIndex:
            // Width and Height are only offered while Custom is selected.
            while (true)
            {
                // 入力ループ
                gp = new GetPoint();
                gp.SetCommandPrompt("柱の配置点をクリック");
                gp.AcceptNothing(true);

                int optSize = gp.AddOptionList("Size", new[] { "90x90", "105x105", "120x120", "Custom" }, sizeIndex);
                OptionDouble optW = new OptionDouble(customWidth, 1.0, 1_000_000_000.0);
                OptionDouble optH = new OptionDouble(customHeight, 1.0, 1_000_000_000.0);
                // The -1 defaults stay in place when Width and Height are not added, so the Width
                // and Height branches below only match in Custom mode.
                int optWIdx = -1, optHIdx = -1;

                if (sizeIndex == 3)
                {
                    optWIdx = gp.AddOptionDouble("Width", ref optW);
                    optHIdx = gp.AddOptionDouble("Height", ref optH);
                }

                OptionToggle optRot = new OptionToggle(rotateMode, "Off", "On");
                int optRotIdx = gp.AddOptionToggle("RotateMode", ref optRot);

                int optUndo = gp.AddOption("Undo");

                // Point means a click, Option means an option changed, Nothing means Enter
                // (allowed by AcceptNothing), and anything else such as Escape ends the loop.
                res = gp.Get();

                if (res == GetResult.Point)
                {
                    // サイズ確定
                    customWidth = optW.CurrentValue;
                    customHeight = optH.CurrentValue;

                    double w, h;
                    // Preset sizes are square; for example index 1 gives 105 by 105, so the
                    // corners sit 52.5 from the center on each axis.
                    switch (sizeIndex)
                    {
                        case 0: w = 90; h = 90; break;
                        case 1: w = 105; h = 105; break;
                        case 2: w = 120; h = 120; break;
                        default: w = customWidth; h = customHeight; break;
                    }

                    Point3d center = gp.Point();
                    double angleRad = 0.0;

                    if (rotateMode)
                    {
                        // 角度指定
                        GetPoint ptAngle = new GetPoint();
                        ptAngle.SetCommandPrompt("回転角の基準点を指定（Enter=前回角度／数値入力=度）");
                        ptAngle.AcceptNothing(true);
                        // Lets the user type an angle in degrees, which comes back as
                        // GetResult.Number.
                        ptAngle.AcceptNumber(true, true);
                        ptAngle.SetBasePoint(center, true);
                        ptAngle.DrawLineFromPoint(center, true);
                        // The preview uses the same corner math as PlaceOnePillar, rotated by the
                        // direction from the center to the cursor; a cursor straight above the
                        // center gives Atan2(1, 0), which is 90 degrees.
                        ptAngle.DynamicDraw += (ss, ee) =>
                        {
                            Vector3d v = ee.CurrentPoint - center;
                            double previewAngle = Math.Atan2(v.Y, v.X); // Radians
                            // プレビュー矩形
                            double hw = w * 0.5, hh = h * 0.5;
                            Point3d p0 = new Point3d(center.X - hw, center.Y - hh, center.Z);
                            Point3d p1 = new Point3d(center.X + hw, center.Y - hh, center.Z);
                            Point3d p2 = new Point3d(center.X + hw, center.Y + hh, center.Z);
                            Point3d p3 = new Point3d(center.X - hw, center.Y + hh, center.Z);
                            var xform = Transform.Rotation(previewAngle, Vector3d.ZAxis, center);
                            p0.Transform(xform); p1.Transform(xform); p2.Transform(xform); p3.Transform(xform);
                            ee.Display.DrawPolyline(new[] { p0, p1, p2, p3, p0 }, Color.White, 2);
                            ee.Display.DrawLine(p0, p2, Color.White, 1);
                            ee.Display.DrawLine(p1, p3, Color.White, 1);
                        };

                        var gr = ptAngle.Get();
                        // A typed number, a picked point and Enter all set angleRad and
                        // lastAngleDeg, so the next Enter reuses this angle.
                        if (gr == GetResult.Number)
                        {
                            lastAngleDeg = ptAngle.Number();
                            angleRad = RhinoMath.ToRadians(lastAngleDeg);
                        }
                        else if (gr == GetResult.Point)
                        {
                            Vector3d dir = ptAngle.Point() - center;
                            angleRad = Math.Atan2(dir.Y, dir.X);
                            lastAngleDeg = RhinoMath.ToDegrees(angleRad);
                        }
                        else if (gr == GetResult.Nothing)
                        {
                            // Enter → 前回角度で続行
                            angleRad = RhinoMath.ToRadians(lastAngleDeg);
                        }
                        else
                        {
                            // The clicked point is dropped and the prompt restarts, while the size
                            // and rotate settings are kept.
                            continue; // キャンセル/その他は再び配置入力へ
                        }
                    }

                    // 配置（矩形 + 対角線2本）
                    var ids = PlaceOnePillar(doc, center, w, h, layerPillar, layerHatch, angleRad);
                    // Only placements with a rectangle id are recorded for Undo.
                    if (ids.rect != Guid.Empty) undoStack.Push(ids);
                    doc.Views.Redraw();
                }
                else if (res == GetResult.Option)
                {
                    var opt = gp.Option();
                    if (opt == null) continue;

                    // Each branch copies the changed option into the persistent state; the next
                    // pass rebuilds the prompt from it, so picking Custom makes Width and Height
                    // appear.
                    if (opt.Index == optSize)          sizeIndex = opt.CurrentListOptionIndex;
                    else if (opt.Index == optWIdx)     customWidth = optW.CurrentValue;
                    else if (opt.Index == optHIdx)     customHeight = optH.CurrentValue;
                    else if (opt.Index == optRotIdx)   rotateMode = optRot.CurrentValue;
                    else if (opt.Index == optUndo)
                    {
                        if (undoStack.Count > 0)
                        {
                            var t = undoStack.Pop();
                            // Deletes the diagonals and then the rectangle, skipping any empty id.
                            if (t.d2 != Guid.Empty) doc.Objects.Delete(t.d2, true);
                            if (t.d1 != Guid.Empty) doc.Objects.Delete(t.d1, true);
                            if (t.rect != Guid.Empty) doc.Objects.Delete(t.rect, true);
                            doc.Views.Redraw();
                        }
                        else
                        {
                            RhinoApp.WriteLine("取り消す配置がありません。");
                        }
                    }
                }
                else
                {
                    break; // 終了
                }
            }

            // Enter ends the command as Success; otherwise the last GetPoint's own result is
            // returned, for example Cancel after Escape.
            if (res == GetResult.Nothing)
                return Result.Success;

            return gp.CommandResult();
        }

        // ====== ここから別メソッド ======

        private static (Guid rect, Guid d1, Guid d2) PlaceOnePillar(
            RhinoDoc doc, Point3d center, double w, double h,
            int layerPillar, int layerHatch, double angleRad)
        {
            // Corners run counter-clockwise from bottom-left in a plane at the center's Z; for
            // example w = h = 90 at the origin gives p0 (-45, -45) and p2 (45, 45).
            double hw = w * 0.5, hh = h * 0.5;

            // ローカル矩形（XY）を中心基準で定義
            Point3d p0 = new Point3d(center.X - hw, center.Y - hh, center.Z);
            Point3d p1 = new Point3d(center.X + hw, center.Y - hh, center.Z);
            Point3d p2 = new Point3d(center.X + hw, center.Y + hh, center.Z);
            Point3d p3 = new Point3d(center.X - hw, center.Y + hh, center.Z);

            // Z軸回転（中心基準）
            if (Math.Abs(angleRad) > RhinoMath.ZeroTolerance)
            {
                var xform = Transform.Rotation(angleRad, Vector3d.ZAxis, center);
                p0.Transform(xform); p1.Transform(xform); p2.Transform(xform); p3.Transform(xform);
            }

            // 矩形（閉じた線）
            var poly = new Polyline(new[] { p0, p1, p2, p3, p0 });
            var nurbs = poly.ToNurbsCurve();

            // 属性（矩形＝柱レイヤー）
            var attrPillar = new ObjectAttributes { LayerIndex = layerPillar };
            Guid rectId = doc.Objects.AddCurve(nurbs, attrPillar);

            // 対角線（ハッチレイヤー）
            var attrHatch = new ObjectAttributes { LayerIndex = layerHatch };
            Guid d1 = doc.Objects.AddLine(new Line(p0, p2), attrHatch);
            Guid d2 = doc.Objects.AddLine(new Line(p1, p3), attrHatch);

            return (rectId, d1, d2);
        }

        // フルパスでレイヤー取得（なければ "::" 区切りで階層作成しながら確保）
        private static int EnsureLayerByFullPath(RhinoDoc doc, string fullPath)
        {
            // Fast path: the whole path already exists.
            int idx = doc.Layers.FindByFullPath(fullPath, -1);
            if (idx >= 0) return idx;

            // A path such as A::B::C is walked as A, then A::B, then A::B::C, and each missing
            // level is created under the previous one.
            string[] pathParts = fullPath.Split(new[] { "::" }, StringSplitOptions.None);
            Guid parentId = Guid.Empty;
            string currentPath = "";

            for (int i = 0; i < pathParts.Length; i++)
            {
                // Segments are trimmed, and empty ones are skipped.
                string part = (pathParts[i] ?? "").Trim();
                if (string.IsNullOrEmpty(part)) continue;

                currentPath = (i == 0) ? part : (currentPath + "::" + part);
                int existing = doc.Layers.FindByFullPath(currentPath, -1);
                // An existing level becomes the parent of the next segment without being added
                // again.
                if (existing >= 0)
                {
                    parentId = doc.Layers[existing].Id;
                    continue;
                }

                var newLayer = new Layer { Name = part };
                if (parentId != Guid.Empty)
                    newLayer.ParentLayerId = parentId;

                int newIndex = doc.Layers.Add(newLayer);
                // A failed add returns -1, which RunCommand treats as failure.
                if (newIndex < 0) return -1;

                parentId = doc.Layers[newIndex].Id;
            }

            // Re-resolves the final layer by its full path so the returned index matches a lookup.
            return doc.Layers.FindByFullPath(fullPath, -1);
        }
    }
}
