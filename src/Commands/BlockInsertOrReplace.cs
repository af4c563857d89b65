#if WINDOWS_EXCLUDE_PROJECT
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using MIVENIX.Utilities;
using Rhino.UI;

namespace MIVENIX.Commands
{
    [SupportedOSPlatform("windows")]
    public class BlockInsertOrReplace : Command
    {
        public override string EnglishName => "mivenixBlockInsertOrReplace";

        private enum Mode { NewPlacement, ReplaceExisting }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetOption();
            go.SetCommandPrompt("モードを選択");
            go.AddOption("NewPlacement"); // 0
            var iReplace = go.AddOption("ReplaceExisting"); // 1
            var grMode = go.Get();
            if (grMode == GetResult.Cancel) return Result.Cancel;
            if (grMode != GetResult.Option) return Result.Failure;

            var selectedMode = go.OptionIndex() == iReplace ? Mode.ReplaceExisting : Mode.NewPlacement;
            return selectedMode switch
            {
                Mode.NewPlacement => RunNewPlacement(doc),
                Mode.ReplaceExisting => RunReplaceExisting(doc),
                _ => Result.Failure
            };
        }

        // 新規配置：BlockPickerDialog でブロック選択 ＋ 15°スナップ付きの向き指定
        private Result RunNewPlacement(RhinoDoc doc)
        {
            // 1) ブロック選択（選択するまでUIは出さない）
            InstanceDefinition idef = ShowBlockPickerDialog(doc);
            if (idef == null) return Result.Cancel;

            // Undo用スタック
            var undoStack = new Stack<Guid>();
            var inserter = new InsertService(doc);

            // 2) 連続配置ループ
            while (true)
            {
                // ---- 位置指定 ----
                var gp = new GetPoint();
                gp.SetCommandPrompt("配置点をクリック（Enterで終了）");

                // オプション（ブロック変更 / Undo）
                int BlockChangeIndex = gp.AddOption("BlockChange");
                int UndoIndex = gp.AddOption("Undo");
                gp.AcceptNothing(true);

                while (true)
                {
                    var r1 = gp.Get();
                    if (r1 == GetResult.Cancel) return Result.Cancel;
                    if (r1 == GetResult.Nothing) return Result.Success;

                    if (r1 == GetResult.Option)
                    {
                        if (gp.OptionIndex() == BlockChangeIndex)
                        {
                            var newDef = ShowBlockPickerDialog(doc);
                            if (newDef != null)
                            {
                                idef = newDef;
                                gp.SetCommandPrompt("配置点をクリック（Enterで終了）");
                            }
                            continue;
                        }
                        else if (gp.OptionIndex() == UndoIndex)
                        {
                            if (undoStack.Count > 0)
                            {
                                var last = undoStack.Pop();
                                doc.Objects.Delete(last, true);
                                doc.Views.Redraw();
                            }
                            else
                            {
                                RhinoApp.WriteLine("Undoできる挿入がありません。");
                            }
                            continue;
                        }
                    }
                    else if (r1 == GetResult.Point)
                    {
                        break; // 位置確定
                    }
                }

                var basePt = gp.Point();

                // ---- 方向指定：15°スナップ付き（マウス/トグル） ----
                var placeXform = Transform.Identity;
                var finalPlane = Plane.WorldXY;
                var lastY = Vector3d.YAxis;

                var gpV = new GetPoint();
                gpV.SetCommandPrompt("向きをマウスで指定（Enterで確定 / Escで中止）");
                gpV.AcceptNothing(true);

                // トグル（Off/On）
                var snap15Toggle = new OptionToggle(true, "Off", "On");
                gpV.AddOptionToggle("Snap15", ref snap15Toggle);

                // Dynamic draw：ブロックの各ジオメトリをプレビュー描画
                gpV.DynamicDraw += (s, e) =>
                {
                    // 現在の点から方向を算出（Z成分は無視）
                    var v = e.CurrentPoint - basePt;
                    if (!v.IsValid || v.IsZero) return;

                    var vXY = new Vector3d(v.X, v.Y, 0);
                    if (vXY.IsZero) return;

                    // スナップ（ON時）
                    Vector3d unit;
                    if (snap15Toggle.CurrentValue)
                    {
                        double ang = Math.Atan2(vXY.Y, vXY.X);
                        const double step = Math.PI / 12.0; // 15°
                        double snapped = Math.Round(ang / step) * step;
                        unit = new Vector3d(Math.Cos(snapped), Math.Sin(snapped), 0);
                    }
                    else
                    {
                        unit = new Vector3d(vXY); unit.Unitize();
                    }

                    // 平面＆変換を毎回更新（プレビューと最終決定を一致）
                    var xax = Vector3d.CrossProduct(unit, Vector3d.ZAxis);
                    if (xax.IsZero || !xax.IsValid) xax = Vector3d.XAxis;
                    xax.Unitize();
                    var plane = new Plane(basePt, xax, unit);
                    placeXform = Transform.PlaneToPlane(Plane.WorldXY, plane);
                    finalPlane = plane;
                    lastY = unit;
                    // ブロック複数アイテムをそのまま描く
                    DrawIdefPreview(e, idef, placeXform);
                    // 図形の描画も行う
                    e.Display.DrawLine(basePt, basePt + unit * 1000.0, System.Drawing.Color.FromArgb(120, 0, 150, 255), 2);
                };

                // Enter=直前の向きで決定、Esc=中止、方向点クリックでも確定
                GetResult r2;
                var vXYPicked = Vector3d.Zero;
                bool pickedByPoint = false;
                while (true)
                {
                    r2 = gpV.Get();
                    if (r2 == GetResult.Cancel) return Result.Cancel;
                    if (r2 == GetResult.Option) continue;
                    if (r2 == GetResult.Nothing) break;
                    if (r2 == GetResult.Point)
                    {
                        var vDir = gpV.Point() - basePt;
                        if (!vDir.IsValid || vDir.IsZero)
                        {
                            RhinoApp.WriteLine("方向が無効です。再実行してください。");
                            continue;
                        }
                        // クリック点から再計算（Z無視）
                        vXYPicked = new Vector3d(vDir.X, vDir.Y, 0);
                        if (!vXYPicked.IsZero) { pickedByPoint = true; break; }
                        RhinoApp.WriteLine("方向が無効です。再実行してください。");
                    }
                }

                if (!pickedByPoint)
                {
                    // Enter: 直前の lastY を使う
                    var xax = Vector3d.CrossProduct(lastY, Vector3d.ZAxis);
                    if (xax.IsZero || !xax.IsValid) xax = Vector3d.XAxis;
                    xax.Unitize();
                    finalPlane = new Plane(basePt, xax, lastY);
                    placeXform = Transform.PlaneToPlane(Plane.WorldXY, finalPlane);
                }
                else
                {
                    Vector3d unit;
                    if (snap15Toggle.CurrentValue)
                    {
                        double ang = Math.Atan2(vXYPicked.Y, vXYPicked.X);
                        const double step = Math.PI / 12.0; // 15°
                        double snapped = Math.Round(ang / step) * step;
                        unit = new Vector3d(Math.Cos(snapped), Math.Sin(snapped), 0);
                    }
                    else
                    {
                        unit = new Vector3d(vXYPicked); unit.Unitize();
                    }
                    var xax = Vector3d.CrossProduct(unit, Vector3d.ZAxis);
                    if (xax.IsZero || !xax.IsValid) xax = Vector3d.XAxis;
                    xax.Unitize();
                    finalPlane = new Plane(basePt, xax, unit);
                    placeXform = Transform.PlaneToPlane(Plane.WorldXY, finalPlane);
                    lastY = unit;
                }

                // ---- 挿入を確定（直接インスタンス配置：既存サービスを使用）----
                Guid instanceId = inserter.InsertInstance(idef, placeXform);
                if (instanceId == Guid.Empty)
                {
                    RhinoApp.WriteLine("ブロック挿入に失敗しました。定義や参照状態を確認してください。");
                }
                else
                {
                    undoStack.Push(instanceId); // Undo用
                    doc.Objects.Select(instanceId);
                    doc.Views.Redraw();
                }
                // ループして次の配置へ
            }
        }

        /// <summary>InstanceDefinitionのジオメトリを動的描画で描く。Curve/Brep/Mesh/Pointを変換して描画するだけ。</summary>
        private static void DrawIdefPreview(GetPointDrawEventArgs e, InstanceDefinition idef, Transform xform)
        {
            var objs = idef.GetObjects(); // RhinoObject[]
            foreach (var ro in objs)
            {
                var geo = ro.Geometry;
                if (geo == null) continue;

                switch (geo)
                {
                    case Curve crv:
                        {
                            var c2 = crv.DuplicateCurve();
                            if (c2.Transform(xform))
                                e.Display.DrawCurve(c2, System.Drawing.Color.FromArgb(120, 0, 150, 255), 2);
                            break;
                        }
                    case Brep b:
                        {
                            var b2 = b.DuplicateBrep();
                            if (b2.Transform(xform))
                                e.Display.DrawBrepWires(b2, System.Drawing.Color.FromArgb(120, 0, 150, 255), 1);
                            break;
                        }
                    case Mesh m:
                        {
                            var m2 = m.DuplicateMesh();
                            m2.Transform(xform);
                            e.Display.DrawMeshWires(m2, System.Drawing.Color.FromArgb(120, 0, 150, 255));
                            break;
                        }
                    case Rhino.Geometry.Point pt:
                        {
                            var p3 = pt.Location; p3.Transform(xform);
                            e.Display.DrawPoint(p3, Rhino.Display.PointStyle.ActivePoint, 3, System.Drawing.Color.FromArgb(120, 0, 150, 255));
                            break;
                        }
                }
            }
        }

        /// <summary>MIVENIX.Forms.BlockPickerDialog を開いて、ユーザーが選んだInstanceDefinitionを返す。戻り値がnullならキャンセル。</summary>
        private static InstanceDefinition ShowBlockPickerDialog(RhinoDoc doc)
        {
            // 一覧を作る
            var all = doc.InstanceDefinitions
                         .Where(d => d != null && !d.IsDeleted && !d.IsReference)
                         .ToList();
            if (all.Count == 0)
            {
                RhinoApp.WriteLine("利用可能なブロック定義がありません。");
                return null;
            }

            // ダイアログを開く
            var dlg = new MIVENIX.Forms.BlockPickerDialog(doc, all);
            return dlg.ShowModal(RhinoEtoApp.MainWindow); // null = Cancel
        }

        /// <summary>既存配置の一括差し替え（選択→同位置．向きで再配置→旧削除）</summary>
        private Result RunReplaceExisting(RhinoDoc doc)
        {
            var go = new GetObject();
            go.SetCommandPrompt("ブロックインスタンスを選択（複数可）。Enterで確定、Escでキャンセル。");
            go.GeometryFilter = ObjectType.InstanceReference;

            go.EnableClearObjectsOnEntry(true);
            go.EnableUnselectObjectsOnExit(false);
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;

            var grSel = go.GetMultiple(1, 0);
            if (grSel == GetResult.Cancel) return Result.Cancel;
            if (go.ObjectCount < 1)
            {
                RhinoApp.WriteLine("選択がありません。");
                return Result.Cancel;
            }

            var objRefs = go.Objects();
            var targets = new List<(ObjRef oref, InstanceObject inst, Transform xform, int layerIndex)>();
            foreach (var r in objRefs)
            {
                if (r.Object() is InstanceObject io)
                {
                    targets.Add((r, io, io.InstanceXform, io.Attributes.LayerIndex));
                }
            }
            if (targets.Count == 0)
            {
                RhinoApp.WriteLine("有効なブロックインスタンスがありません。");
                return Result.Cancel;
            }

            // ダイアログで差し替え先ブロックを選択
            var chosenDef = ShowBlockPickerDialog(doc);
            if (chosenDef == null) return Result.Cancel;

            var inserter = new InsertService(doc);

            // トランザクション（差し替え中は再描画を停止、ここでまとめて挿入→削除）
            var newIds = new List<Guid>();
            var oldIds = new List<Guid>();
            uint undoRecordSerial = doc.BeginUndoRecord("Replace Instances");
            try
            {
                doc.Views.RedrawEnabled = false;

                foreach (var t in targets)
                {
                    var newId = inserter.InsertInstance(chosenDef, t.xform);
                    if (newId == Guid.Empty) throw new Exception("挿入に失敗しました。");

                    if (t.layerIndex >= 0)
                    {
                        var newAttr = new ObjectAttributes();
                        newAttr.LayerIndex = t.layerIndex;
                        doc.Objects.ModifyAttributes(newId, newAttr, true);
                    }

                    newIds.Add(newId);
                    oldIds.Add(t.inst.Id);
                }

                // 旧を後で（Undo戻しやすく）
                foreach (var id in oldIds)
                    doc.Objects.Delete(id, true);

                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
                doc.EndUndoRecord(undoRecordSerial);

                RhinoApp.WriteLine($"差し替え完了：{targets.Count} 件。");
                return Result.Success;
            }
            catch (Exception ex)
            {
                foreach (var id in newIds)
                    if (id != Guid.Empty) doc.Objects.Delete(id, true);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
                doc.EndUndoRecord(undoRecordSerial);

                RhinoApp.WriteLine("差し替えに失敗しました：" + ex.Message);
                return Result.Failure;
            }
        }
    }
}
#endif
