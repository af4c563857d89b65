/*
 * Runs an interactive command that builds a project layer tree under a "_Project" root, then fills
 * it from the user's curve selection. It asks for a project name and phase count and creates a
 * numbered project layer with Phase_N, AllCurves and Block sublayers. Copies of the selected
 * curves go onto AllCurves. For the lowest curves by midpoint height, a rectangle hatch sized to
 * each curve's bounding box goes onto Block. The order matters: layers must exist before objects
 * are assigned to them by name lookup.
 */
using MIVENIX.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MIVENIX.Commands
{
    public class CreateProject : Command
    {
        public CreateProject()
        {
            // Each construction overwrites the static Instance, so it points at the most recently
            // created command object.
            Instance = this;
        }

        public static CreateProject Instance { get; private set; }

        /// <summary>
        /// The name users type to run the command.
        /// </summary>
        public override string EnglishName => "mivenixCreateProject";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // "_Project" ルートレイヤを取得、無ければ作る
            Layer projectLayer = doc.Layers.FindName("_Project", 0);
            if (projectLayer == null)
            {
                projectLayer = new Layer { Name = "_Project" };
            }

            // A freshly constructed Layer has an empty Id, while one found in the document does
            // not, so only a new root is added.
            if (projectLayer.Id == Guid.Empty)
            {
                doc.Layers.Add(projectLayer);
            }
            // Looked up again so the variable refers to the document's layer with its assigned Id,
            // which the child layers below use as ParentLayerId.
            projectLayer = doc.Layers.FindName("_Project", 0);

            // 「_Project」サブレイヤの現在数 (一致するレイヤを数える)
            int counter = doc.Layers
                .Where(l => l.ParentLayerId == projectLayer.Id)
                .ToList().Count;

            // プロジェクト名入力ダイアログ
            PhaseInputDialog dlg = new PhaseInputDialog("", 1);
            var mainWindow = Rhino.UI.RhinoEtoApp.MainWindow;
            // Shows the dialog semi-modally over the Rhino main window; its Result flag reports
            // whether the user confirmed.
            dlg.ShowSemiModal(doc, mainWindow);

            if (!dlg.Result)
            {
                RhinoApp.WriteLine("キャンセルされました");
                return Result.Cancel;
            }

            string projectName = dlg.ProjectName;
            int phaseCount = dlg.PhaseCount;

            // "NN_ProjectName" のフォルダレイヤを作成し、子にフェーズレイヤ、AllCurves、Block を置く
            string projectLayerName = $"{counter}_{projectName}";
            // The existing child count becomes the prefix. For example, with two projects already
            // under _Project and the name "Tower", the layer is "2_Tower".
            Layer createdLayer = new Layer
            {
                Name = projectLayerName,
                ParentLayerId = projectLayer.Id
            };
            doc.Layers.Add(createdLayer);
            // Re-read by name to obtain the document-assigned Id used as the parent of the
            // sublayers.
            createdLayer = doc.Layers.FindName(projectLayerName, 0);

            // フェーズレイヤ生成 (Phase_1, Phase_2, ...)
            for (int p = 1; p <= phaseCount; p++)
            {
                doc.Layers.Add(new Layer
                {
                    Name = $"Phase_{p}",
                    ParentLayerId = createdLayer.Id
                });
            }

            // AllCurves, Block の色指定付きレイヤを作成
            CreateLayerWithColor(doc, createdLayer, "AllCurves", Color.FromArgb(20, 41, 0, 201));
            CreateLayerWithColor(doc, createdLayer, "Block", Color.FromArgb(40, 0, 255, 255));

            // --- パスカーブを選択させて AllCurves に追加する ---
            GetObject go = new GetObject();
            go.SetCommandPrompt("プロジェクトで使用する全てのパスカーブを選択してください");
            go.GeometryFilter = ObjectType.Curve;
            // Minimum one curve; a maximum of zero means no upper limit on the selection.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success || go.ObjectCount == 0)
                return go.CommandResult();

            foreach (var objRef in go.Objects())
            {
                var c = objRef.Curve();
                if (c != null)
                {
                    // The selected curve is duplicated, so the original keeps its layer and a copy
                    // is moved onto AllCurves.
                    var dupCurve = c.DuplicateCurve();
                    var addedId = doc.Objects.AddCurve(dupCurve);
                    if (addedId != Guid.Empty)
                    {
                        var addedObj = doc.Objects.Find(addedId);
                        var layer = doc.Layers.FindName("AllCurves", createdLayer.Index);
                        if (addedObj != null && layer != null)
                        {
                            addedObj.Attributes.LayerIndex = layer.Index;
                            addedObj.CommitChanges();
                        }
                    }
                }
            }

            // カーブリストを作る
            var curves = go.Objects()
                            .Select(o => o.Curve())
                            .Where(c => c != null)
                            .ToList();
            if (curves.Count == 0)
            {
                RhinoApp.WriteLine("カーブが選択されていません。");
                return Result.Cancel;
            }

            // 下面カーブ抽出＆簡易水平ハッチ
            double tol = 0.01;
            // 全カーブを中央の Z 値で1回ずつ計算
            var zList = curves
                .Select(c => c.PointAtNormalizedLength(0.5).Z)
                .ToList();

            // その中の最小値を受け皿とする
            var minZ = zList.Min();

            // 最下段のカーブを取得
            var projs = curves
                .Select((c, idx) => new { z = zList[idx], idx })
                .Where(x => Math.Abs(x.z - minZ) <= tol)
                .Select(x => curves[x.idx])
                .ToList();

            // Only bottom-level curves get hatches. With midpoint Z values 0.0, 0.005 and 3.0,
            // minZ is 0.0 and tol 0.01 keeps the first two.
            foreach (var c in projs)
            {
                var bb = c.GetBoundingBox(true);
                // The rectangle lies in the world XY plane, spanning the curve's bounding-box
                // corners.
                var recCurve = new Rectangle3d(Plane.WorldXY, bb.Min, bb.Max).ToNurbsCurve();
                // Uses the document's current hatch pattern with rotation 0 and scale 1; the
                // result may be null or empty, which the next check skips.
                Hatch[] hatches = Hatch.Create(new List<Curve> { recCurve }, doc.HatchPatterns.CurrentHatchPatternIndex, 0.0, 1.0, doc.ModelAbsoluteTolerance);
                if (hatches != null && hatches.Length > 0)
                {
                    foreach (var h in hatches)
                    {
                        var hatchId = doc.Objects.AddHatch(h);
                        if (hatchId != Guid.Empty)
                        {
                            var addedHatch = doc.Objects.Find(hatchId);
                            var blockLayer = doc.Layers.FindName("Block", createdLayer.Index);
                            if (addedHatch != null && blockLayer != null)
                            {
                                addedHatch.Attributes.LayerIndex = blockLayer.Index;
                                addedHatch.CommitChanges();
                            }
                        }
                    }
                }
            }
            RhinoApp.WriteLine($"プロジェクト名: {projectName} が作成されました。");
            return Result.Success;
        }
        /// <summary>
        /// Adds a named child layer, then finds it again by name and parent so the colour can be
        /// set on the document's copy.
        /// </summary>
        private void CreateLayerWithColor(RhinoDoc doc, Layer parentLayer, string layerName, Color color)
        {
            Layer newLayer = new Layer
            {
                Name = layerName,
                ParentLayerId = parentLayer.Id
            };
            doc.Layers.Add(newLayer);

            Layer addedLayer = doc.Layers.FirstOrDefault(l => l.Name == layerName && l.ParentLayerId == parentLayer.Id);
            if (addedLayer != null)
            {
                addedLayer.Color = color;
                // Commits the colour change to the stored layer; the final true argument is passed
                // as Modify's quiet flag.
                doc.Layers.Modify(addedLayer, addedLayer.Index, true);
            }
        }
    }
}
