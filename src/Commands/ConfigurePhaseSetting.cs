/*
 * Sets up one print phase inside a _Project::Section::Phase layer tree in a Rhino document. The
 * command runs a fixed sequence. The user picks a phase layer in a dialog, and the command
 * resolves its three levels by name and parent and collects the curves on the section's AllCurves
 * layer. The user then picks hatches in print order, and each curve whose centre lies inside the
 * n-th hatch moves to a new Section_n layer under the phase. After prompts for a printer centre
 * and a Y direction point, it draws reach circles, a joined limit zone and two axis lines on a
 * Printer layer under the phase. A failed lookup or cancelled prompt ends the command early, and
 * changes already made stay in the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;
using Rhino.UI;
using MIVENIX.Forms;

namespace MIVENIX.Commands
{
    public class ConfigurePhaseSetting : Command
    {
        public ConfigurePhaseSetting()
        {
            // Rhino constructs the command object; each construction overwrites the static
            // Instance with the newest object.
            Instance = this;
        }

        public static ConfigurePhaseSetting Instance { get; private set; }

        public override string EnglishName => "mivenixConfigurePhaseSetting";

        /// <summary>
        /// Returns Failure for an empty dialog result or a broken layer path, passes through the
        /// prompt's own result when a hatch or point pick is cancelled, and returns Success once
        /// both axis lines have been drawn.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1. レイヤー選択ダイアログで _Project::SectionName::PhaseName を選択
            var selectorDialog = new LayerSelectionDialog(doc);
            selectorDialog.ShowSemiModal(doc, Rhino.UI.RhinoEtoApp.MainWindow);

            string selectedLayer = selectorDialog.SelectedLayer;
            // A null or empty selection from the dialog is treated as the user cancelling.
            if (string.IsNullOrEmpty(selectedLayer))
            {
                RhinoApp.WriteLine("キャンセルされました");
                return Result.Failure;
            }

            // 2. レイヤー階層を解析し、最下層レイヤーを取得
            string[] layerNames = selectedLayer.Split(new[] { "::" }, StringSplitOptions.None);
            // The path needs at least three segments, e.g. "_Project::Wall::Phase1" splits into
            // "_Project", "Wall" and "Phase1"; any deeper segments are ignored, so only the first
            // three levels are resolved.
            if (layerNames.Length < 3)
            {
                RhinoApp.WriteLine("レイヤー階層が不正です。");
                return Result.Failure;
            }

            // Layer.Name holds only the short name, so lower levels are matched by name plus the
            // parent's Id; this root lookup matches on name alone and takes the first layer
            // anywhere with that name.
            var projectLayer = doc.Layers.FirstOrDefault(l => l.Name == layerNames[0]);
            if (projectLayer == null)
            {
                RhinoApp.WriteLine("_Project レイヤーが見つかりません。");
                return Result.Failure;
            }

            var parentLayer = doc.Layers.FirstOrDefault(l => l.Name == layerNames[1] && l.ParentLayerId == projectLayer.Id);
            if (parentLayer == null)
            {
                RhinoApp.WriteLine("親レイヤーが見つかりません。");
                return Result.Failure;
            }

            var phaseLayer = doc.Layers.FirstOrDefault(l => l.Name == layerNames[2] && l.ParentLayerId == parentLayer.Id);
            if (phaseLayer == null)
            {
                RhinoApp.WriteLine("フェーズレイヤーが見つかりません。");
                return Result.Failure;
            }

            // 3. `parentLayer` 配下の AllCurves レイヤーを取得
            var allCurvesLayer = doc.Layers.FirstOrDefault(l => l.Name == "AllCurves" && l.ParentLayerId == parentLayer.Id);
            // AllCurves is looked up as a child of the section-level layer, not of the phase, so
            // every phase under one section draws from the same pool. Only curves whose layer is
            // exactly AllCurves are collected, not curves on its sublayers, and only their Ids are
            // kept so each is re-found later.
            if (allCurvesLayer == null)
            {
                RhinoApp.WriteLine("パスカーブが見つかりません。");
                return Result.Failure;
            }

            // 4. `AllCurves` の`ObjectId`だけをリストに入る。
            var objectIds = doc.Objects.GetObjectList(ObjectType.Curve)
                .Where(obj => obj.Attributes.LayerIndex == allCurvesLayer.Index)
                .Select(obj => obj.Id)
                .ToList();

            // 5. レイヤーと突き合わせて、順番を整理する
            var goHatches = new GetObject();
            // Pick order is print order: the i-th pick (zero-based) becomes layer Section_{i+1}.
            goHatches.SetCommandPrompt("当該フェーズでプリントするブロックをプリントする順番に一つずつ選択してください。");
            goHatches.GeometryFilter = ObjectType.Hatch;
            // A minimum of 1 and a maximum of 0 means at least one hatch with no upper limit.
            goHatches.GetMultiple(1, 0);

            // On cancel the prompt's own result, such as Cancel, is returned unchanged; a Success
            // with zero objects returns Success with nothing changed.
            if (goHatches.CommandResult() != Result.Success || goHatches.ObjectCount == 0)
            {
                return goHatches.CommandResult();
            }

            // 選んだハッチを選択状態にする
            foreach (var objRef in goHatches.Objects())
            {
                var obj = doc.Objects.Find(objRef.ObjectId);
                if (obj != null)
                    doc.Objects.Select(objRef, false);
            }

            // Numbering follows pick position: if Hatch() yields null for a pick, no Section layer
            // is made for that index and later picks keep their own numbers.
            for (int i = 0; i < goHatches.ObjectCount; i++)
            {
                var hatch = goHatches.Objects()[i].Hatch();
                if (hatch != null)
                {
                    // フェーズレイヤー配下の `Section_XX` レイヤーを作成
                    CreateLayerWithColor(doc, phaseLayer, $"Section_{i + 1}", System.Drawing.Color.FromArgb(28, 255, 0, 0));
                    // The layer is re-found by name and parent after creation, so a Section_n
                    // already present under this phase from an earlier run is reused.
                    var sectionLayer = doc.Layers.FirstOrDefault(l => l.Name == $"Section_{i + 1}" && l.ParentLayerId == phaseLayer.Id);

                    if (sectionLayer != null)
                    {
                        // Get3dCurves(true) returns the outer boundary loops and only the first is
                        // used, so holes and any further outer loops play no part in the inside
                        // test.
                        var hatchCurve = hatch.Get3dCurves(true).FirstOrDefault();
                        if (hatchCurve != null)
                        {
                            foreach (var id in objectIds)
                            {
                                var curveObj = doc.Objects.Find(id);
                                if (curveObj != null)
                                {
                                    var curve = curveObj.Geometry as Curve;
                                    if (curve != null)
                                    {
                                        var bbox = curve.GetBoundingBox(true);
                                        var boundingCenter = bbox.Center;
                                        // The test point is the curve's bounding-box centre in XY,
                                        // lifted to the Z of the hatch boundary's midpoint so both
                                        // sit at the same height; e.g. a curve spanning (0,0) to
                                        // (10,4) is tested at (5,2) at the hatch's Z.
                                        var testPoint = new Point3d(boundingCenter.X, boundingCenter.Y,
                                            hatchCurve.PointAtNormalizedLength(0.5).Z);

                                        // Only a strict Inside result moves the curve; a centre
                                        // outside or on the boundary within tolerance leaves it on
                                        // AllCurves, where a later hatch in the loop may still
                                        // claim it.
                                        if (hatchCurve.Contains(testPoint, Plane.WorldXY, doc.ModelAbsoluteTolerance) ==
                                            PointContainment.Inside)
                                        {
                                            // 内包判定されたカーブを属性ごと `Section_XX` に移動
                                            var newObjId = doc.Objects.AddCurve(curve, curveObj.Attributes);
                                            // The curve is re-added with the original's attributes
                                            // and only its layer index is switched to the section
                                            // layer; the original is then deleted, so the curve
                                            // ends up only on the section layer.
                                            var newCurveObj = doc.Objects.Find(newObjId);
                                            if (newCurveObj != null)
                                            {
                                                newCurveObj.Attributes.LayerIndex = sectionLayer.Index;
                                                newCurveObj.CommitChanges();
                                            }

                                            // 元のカーブを削除
                                            doc.Objects.Delete(curveObj, true, true);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // `Printer` レイヤーを作成し、中心点・プリントゾーンを定義
            var printerLayer = new Layer
            {
                Name = "Printer",
                ParentLayerId = phaseLayer.Id
            };
            // The Printer layer is resolved by name and parent after Add, so an existing Printer
            // layer under this phase is found as well; later objects use the looked-up layer.
            doc.Layers.Add(printerLayer);
            var addedPrinterLayer = doc.Layers.FirstOrDefault(l => l.Name == "Printer" && l.ParentLayerId == phaseLayer.Id);
            if (addedPrinterLayer == null)
            {
                RhinoApp.WriteLine("Printer レイヤー作成に失敗しました。");
                return Result.Failure;
            }

            // 中心点の設定
            Point3d pickedPoint = Point3d.Unset;
            var gp = new GetPoint();
            gp.SetCommandPrompt("プリンターの中心点を選択してください");
            gp.Get();
            if (gp.CommandResult() != Result.Success)
            {
                return gp.CommandResult();
            }

            pickedPoint = gp.Point();
            // The centre is flattened to Z=0, so the printer plane and everything drawn on it lie
            // in the world XY plane, however the point was snapped.
            var centerPoint = new Point3d(pickedPoint.X, pickedPoint.Y, 0);

            // Y軸上の点を取得
            Point3d yAxisPoint = Point3d.Unset;
            var gp2 = new GetPoint();
            gp2.SetCommandPrompt("基準点（Y軸上の点）を選択してください");

            // While the second point is picked, the preview draws the layout the command later
            // commits, with the cursor giving the Y direction. The preview shows a 1000-unit red X
            // axis turned -90° from the cursor direction, gray 4100-unit rays at 260° and 280°
            // from that X axis, and the 4100 and 1100 reach circles.
            gp2.DynamicDraw += (sender, e) =>
            {
                // ラバーバンド描画（仮の線）
                e.Display.DrawLine(centerPoint, e.CurrentPoint, System.Drawing.Color.LightGreen, 2);

                // オーバーレイ描画（円弧＆参考線）
                var v1 = e.CurrentPoint - centerPoint;
                v1.Unitize();
                v1 *= 1000;
                v1.Transform(Transform.Rotation(-Math.PI / 2, Vector3d.ZAxis, centerPoint));
                var pt1 = centerPoint + v1;

                // v1 is 1000 long, so v2 is 4100 long; rotating it 260° and then a further 20°
                // gives the two edges of the outer zone at 260° and 280° from the X axis, matching
                // the committed arcs.
                var v2 = v1 * 4.1;
                v2.Transform(Transform.Rotation(RhinoMath.ToRadians(260), Vector3d.ZAxis, centerPoint));
                var pt2 = centerPoint + v2;
                v2.Transform(Transform.Rotation(RhinoMath.ToRadians(20), Vector3d.ZAxis, centerPoint));
                var pt3 = centerPoint + v2;

                e.Display.DrawLine(centerPoint, pt1, System.Drawing.Color.Red, 2);
                e.Display.DrawLine(centerPoint, pt2, System.Drawing.Color.Gray, 1);
                e.Display.DrawLine(centerPoint, pt3, System.Drawing.Color.Gray, 1);
                // These circles lie in a world-XY plane through the centre, which matches the
                // committed circles because the printer plane is also flat at Z=0.
                e.Display.DrawCircle(new Circle(centerPoint, 4100), System.Drawing.Color.Gray, 1);
                e.Display.DrawCircle(new Circle(centerPoint, 1100), System.Drawing.Color.Gray, 1);
            };

            gp2.Get();
            if (gp2.CommandResult() != Result.Success)
            {
                return gp2.CommandResult();
            }

            yAxisPoint = gp2.Point();
            // Only the XY direction of this pick matters; it sets which way the printer's Y axis
            // points, not any length.
            var yAxisPointZ0 = new Point3d(yAxisPoint.X, yAxisPoint.Y, 0);

            // Y軸を定義
            var baseVectorForPrinter = yAxisPointZ0 - centerPoint;
            // Rotating the Y direction by -90° about Z gives the X axis, e.g. Y = (0,1,0) gives X
            // = (1,0,0), so the plane built from centre, X point and Y point has its normal along
            // +Z.
            baseVectorForPrinter.Transform(Transform.Rotation(-Math.PI / 2, Vector3d.ZAxis, centerPoint));
            var xAxisPoint = centerPoint + baseVectorForPrinter;
            var printerPlane = new Plane(centerPoint, xAxisPoint, yAxisPointZ0);

            // Both full reach circles go on the Printer layer in gray.
            var outerCircle = new Circle(printerPlane, 4100).ToNurbsCurve();
            // Each circle is added without attributes and then re-found by Id, which puts it on
            // the Printer layer with an object-level gray colour; the inner circle below repeats
            // this with radius 1100.
            var outerCircleId = doc.Objects.AddCurve(outerCircle);
            if (outerCircleId != Guid.Empty)
            {
                var obj = doc.Objects.Find(outerCircleId);
                if (obj != null)
                {
                    obj.Attributes.LayerIndex = addedPrinterLayer.Index;
                    obj.Attributes.ObjectColor = System.Drawing.Color.Gray;
                    obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                    obj.CommitChanges();
                }
            }

            var innerCircle = new Circle(printerPlane, 1100).ToNurbsCurve();
            var innerCircleId = doc.Objects.AddCurve(innerCircle);
            if (innerCircleId != Guid.Empty)
            {
                var obj = doc.Objects.Find(innerCircleId);
                if (obj != null)
                {
                    obj.Attributes.LayerIndex = addedPrinterLayer.Index;
                    obj.Attributes.ObjectColor = System.Drawing.Color.Gray;
                    obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                    obj.CommitChanges();
                }
            }

            // Both rotations turn about world Z through the centre. Turning the plane 260° puts
            // its X axis at 260° from the printer X, so the outer arc sweeps 20°, from 260° to
            // 280°. A further 20° puts X at 280°, and the inner arc sweeps 340° from there, ending
            // back at 260° (280 + 340 = 620 = 260 + 360).
            var rotatePlane260Deg = Transform.Rotation(RhinoMath.ToRadians(260), centerPoint);
            var rotatePlane20Deg = Transform.Rotation(RhinoMath.ToRadians(20), centerPoint);

            printerPlane.Transform(rotatePlane260Deg);
            var outerZoneArc = new Arc(printerPlane, centerPoint, 4100, RhinoMath.ToRadians(20)).ToNurbsCurve();
            printerPlane.Transform(rotatePlane20Deg);
            var innerZoneArc = new Arc(printerPlane, centerPoint, 1100, RhinoMath.ToRadians(340)).ToNurbsCurve();

            // 接続用の直線を作成（線分としてジョイン）
            var gapFiller = new LineCurve(innerZoneArc.PointAtEnd, outerZoneArc.PointAtStart).ToNurbsCurve();
            // The two radial lines close the gaps: one runs from the inner arc's end out to the
            // outer arc's start along the 260° ray, and this one runs from the outer arc's end
            // back to the inner arc's start along the 280° ray, forming one closed keyhole-shaped
            // loop.
            var lastLine = new LineCurve(outerZoneArc.PointAtEnd, innerZoneArc.PointAtStart).ToNurbsCurve();
            
            // 接続線と円弧のリストを作る
            List<Curve> joinCrvs = new List<Curve>();
            joinCrvs.Add(gapFiller);
            joinCrvs.Add(outerZoneArc);
            joinCrvs.Add(lastLine);
            joinCrvs.Add(innerZoneArc);

            // リストから `Curve` をジョイン
            double joinTol = doc.ModelAbsoluteTolerance;
            // JoinCurves joins pieces whose ends meet within the model tolerance; with these four
            // pieces meeting end to end the result is expected to be one closed curve, and only
            // the first result is kept below.
            var joinedCurves = Curve.JoinCurves(joinCrvs, joinTol).ToList();

            // `null` を除去した新しいリストを作る
            List<Curve> notNullCurves = new List<Curve>();
            foreach (var crv in joinedCurves)
            {
                if (crv != null)
                {
                    notNullCurves.Add(crv);
                }
            }

            // If the join left nothing usable, the command fails before any boundary is added.
            if (notNullCurves.Count == 0)
            {
                RhinoApp.WriteLine("境界を生成できませんでした。");
                return Result.Failure;
            }

            Curve boundaryCurve = notNullCurves[0];

            // ジョインされた境界を `Printer` レイヤーに移動
            var boundaryId = doc.Objects.AddCurve(boundaryCurve);
            // The boundary is named limitZone and drawn in light gray, which tells it apart from
            // the gray reach circles on the same layer.
            if (boundaryId != Guid.Empty)
            {
                var obj = doc.Objects.Find(boundaryId);
                if (obj != null)
                {
                    obj.Attributes.LayerIndex = addedPrinterLayer.Index;
                    obj.Attributes.Name = "limitZone";
                    obj.Attributes.ObjectColor = System.Drawing.Color.LightGray;
                    obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                    obj.CommitChanges();
                }
            }

            // Yardstick の矢印を作成
            var yAxisArrow = yAxisPointZ0 - centerPoint;
            // The Y axis line is always 1000 units long whatever the pick's distance, e.g. a pick
            // 250 units from the centre still gives a 1000-unit line.
            yAxisArrow.Unitize();
            yAxisArrow *= 1000;

            CreateArrow(doc, addedPrinterLayer, centerPoint, yAxisArrow, "yDist", System.Drawing.Color.LightGreen);

            // Vector3d is a struct, so this copies the Y vector; rotating the copy by -90° gives
            // the X axis line, in the same direction used to build the printer plane.
            var xAxisArrow = yAxisArrow;
            xAxisArrow.Transform(Transform.Rotation(-Math.PI / 2, Vector3d.ZAxis, centerPoint));
            CreateArrow(doc, addedPrinterLayer, centerPoint, xAxisArrow, "xDist", System.Drawing.Color.Red);

            return Result.Success;
        }

        /// <summary>
        /// 矢印を作成し、指定したレイヤーに追加するメソッド
        /// </summary>
        private void CreateArrow(RhinoDoc doc, Layer layer, Point3d startPoint, Vector3d direction, string name, System.Drawing.Color color)
        {
            // Draws a plain line from start to start + direction and re-finds it by Id to set its
            // layer, its name and an object-level colour; if AddCurve returns Guid.Empty, nothing
            // more is done.
            var endPoint = startPoint + direction;
            var lineCurve = new Line(startPoint, endPoint).ToNurbsCurve();
            var lineId = doc.Objects.AddCurve(lineCurve);

            if (lineId != Guid.Empty)
            {
                var obj = doc.Objects.Find(lineId);
                if (obj != null)
                {
                    obj.Attributes.LayerIndex = layer.Index;
                    obj.Attributes.Name = name;
                    obj.Attributes.ObjectColor = color;
                    obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                    obj.CommitChanges();
                }
            }
        }
        /// <summary>
        /// Adds a child layer under parentLayer and colours it; the colour goes to the first layer
        /// with that name under that parent found after Add, so a sibling of that name that already
        /// exists also receives it.
        /// </summary>
        private void CreateLayerWithColor(RhinoDoc doc, Layer parentLayer, string layerName, System.Drawing.Color color)
        {
            var newLayer = new Layer
            {
                Name = layerName,
                ParentLayerId = parentLayer.Id
            };
            
            doc.Layers.Add(newLayer);
            var addedLayer = doc.Layers
                .FirstOrDefault(l => l.Name == layerName && l.ParentLayerId == parentLayer.Id);

            if (addedLayer != null)
            {
                addedLayer.Color = color;
                // The changed colour only takes effect once the copy is written back into the
                // layer table at its index; quiet true suppresses messages.
                doc.Layers.Modify(addedLayer, addedLayer.Index, true);
            }
        }
    }
}
