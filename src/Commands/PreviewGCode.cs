/*
 * Draws a preview of a folder of G-code files in the Rhino document. RunCommand asks for a folder.
 * GetGCodeFiles groups the .gcode files by a layer number taken from each subfolder name, and
 * ParseGCodeFiles turns G0/G1 moves into points carrying extrusion and feed values.
 * DrawPointClouds then adds one coloured point cloud plus white travel polylines per layer and
 * section. All output goes under child layers of a root layer named _PreviewGcode, whose earlier
 * children and objects are deleted first, so running the command again replaces the previous
 * preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing; // Color
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;          // Point3d, Polyline, PointCloud
using Rhino.UI;
using MIVENIX.Forms;

namespace MIVENIX.Commands
{
    public class PreviewGCode : Rhino.Commands.Command
    {
        /// <summary>
        /// Stores the most recently constructed object as Instance.
        /// </summary>
        public PreviewGCode()
        {
            Instance = this;
        }

        ///<summary>The only instance of the PreviewGCode command.</summary>
        public static PreviewGCode Instance { get; private set; }

        public override string EnglishName => "mivenixPreviewGCode";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // フォルダを選んで G-code 群を可視化するダイアログ
            var dialog = new SelectGcodeFolderDialog();
            dialog.ShowSemiModal(doc, RhinoEtoApp.MainWindow);

            // The dialog's Result flag and FolderPath are read once it closes; an unconfirmed
            // dialog or a blank path cancels.
            if (!dialog.Result || string.IsNullOrWhiteSpace(dialog.FolderPath))
                return Result.Cancel;

            var selectedFolder = dialog.FolderPath;

            // レイヤーごとに G-code ファイルを収集
            var allFilesByLayer = GetGCodeFiles(selectedFolder);
            // All is also true for an empty dictionary, so a folder with no subfolders ends here
            // too.
            if (allFilesByLayer.Values.All(files => files.Count == 0))
            {
                RhinoApp.WriteLine("No G-code files found.");
                return Result.Cancel;
            }

            // G-code をパース（X,Y,Z・E に加えて F を抽出）
            var parsedGeometryAndData = ParseGCodeFiles(allFilesByLayer);

            // ---- レイヤー自動作成（_PreviewGcode / Layer_{n} / 個別ポリライン） ----
            var root = EnsurePreviewRoot(doc, "_PreviewGcode");
            // The old preview is removed before drawing so layers and objects from an earlier run
            // do not pile up.
            ClearPreviewRootChildren(doc, root);

            DrawPointClouds(doc, root, parsedGeometryAndData);

            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// rootFolder 以下のすべてのフォルダの中の .gcode ファイルを列挙し、
        /// { layerIndex => [gcodeFilePath,...] } の辞書にまとめて返す。
        /// </summary>
        private Dictionary<int, List<string>> GetGCodeFiles(string rootFolder)
        {
            // Only subdirectories at any depth are listed, so .gcode files lying directly in
            // rootFolder are not collected.
            string[] layerDirs = Directory.GetDirectories(rootFolder, "*", SearchOption.AllDirectories);

            // layerIndex => [ファイルパス, ...] の辞書
            Dictionary<int, List<string>> fileDictionary = new Dictionary<int, List<string>>();

            // The first pass only creates an empty list for each layer index, so the second pass
            // can append without checking for the key.
            foreach (var ld in layerDirs)
            {
                var folderName = Path.GetFileName(ld);
                var layerIndex = ExtractLayer(folderName);

                if (!fileDictionary.ContainsKey(layerIndex))
                    fileDictionary[layerIndex] = new List<string>();
            }

            // This second pass adds each folder's files to its layer's list, so folders that map
            // to the same index are merged.
            foreach (var ld in layerDirs)
            {
                var folderName = Path.GetFileName(ld);
                var layerIndex = ExtractLayer(folderName);

                // .gcode ファイルをすべて拾う
                var layerGcodeFiles = Directory
                    .GetFiles(ld, "*.gcode", SearchOption.TopDirectoryOnly)
                    .ToList();

                // Files come from each folder's top level only, because nested folders are visited
                // on their own in this same loop.
                fileDictionary[layerIndex].AddRange(layerGcodeFiles);
            }

            return fileDictionary;
        }


        /// <summary>
        /// G-code を解析して、ファイル単位で座標リストを返す
        /// 戻り値: { (layerIndex, sectionIndex, fileName) => [(Point3d pos, double ext, double feed), ...] }
        /// </summary>
        private Dictionary<(int layerIndex, int sectionIndex, string fileName), List<(Point3d pos, double ext, double feed)>>
            ParseGCodeFiles(Dictionary<int, List<string>> fileDictionary)
        {
            // The key keeps each file separate even when two files share a layer and section
            // number; DrawPointClouds merges those later.
            var result = new Dictionary<(int, int, string), List<(Point3d, double, double)>>();

            foreach (var kvp in fileDictionary)
            {
                int layerIndex = kvp.Key;
                var fileList = kvp.Value;

                foreach (var filePath in fileList)
                {
                    var filename = Path.GetFileNameWithoutExtension(filePath);
                    var section = ExtractSection(filename);

                    if (!result.ContainsKey((layerIndex, section, filename)))
                        result[(layerIndex, section, filename)] = new List<(Point3d, double, double)>();

                    var lines = File.ReadLines(filePath);

                    // G0/G1 の点には X,Y が必須。F/Z/E は任意、順序は不問。
                    var moveRegex = new Regex(
                        @"(?:^|\s)(?:G0|G1)\s+(?:(?=.*\bX(?<X>[-+]?\d*\.?\d+)))?(?:(?=.*\bY(?<Y>[-+]?\d*\.?\d+)))?(?:(?=.*\bF(?<F>[-+]?\d*\.?\d+)))?(?:(?=.*\bZ(?<Z>[-+]?\d*\.?\d+)))?(?:(?=.*\bE(?<E>[-+]?\d*\.?\d+)))?",
                        RegexOptions.IgnoreCase);
                    // F と Z はモーダル：省略された行は直前の値を引き継ぐ（Z だけの行も高さを更新する）。
                    double f = 0.0, z = 0.0;

                    // The command word must be G0 or G1 followed by whitespace, so forms such as
                    // G00 or G01 are not matched; IgnoreCase also accepts lowercase letters such
                    // as g1 x10.
                    foreach (var raw in lines)
                    {
                        var match = moveRegex.Match(raw);
                        if (!match.Success) continue;

                        // f and z restart at 0.0 for each file, so points that come before a
                        // file's first Z value lie at height 0.
                        if (match.Groups["F"].Success)
                            f = double.Parse(match.Groups["F"].Value, System.Globalization.CultureInfo.InvariantCulture);
                        if (match.Groups["Z"].Success)
                            z = double.Parse(match.Groups["Z"].Value, System.Globalization.CultureInfo.InvariantCulture);
                        if (!match.Groups["X"].Success || !match.Groups["Y"].Success) continue;

                        // InvariantCulture keeps '.' as the decimal point whatever the system
                        // locale is.
                        var x = double.Parse(match.Groups["X"].Value, System.Globalization.CultureInfo.InvariantCulture);
                        var y = double.Parse(match.Groups["Y"].Value, System.Globalization.CultureInfo.InvariantCulture);

                        // A move without E gets 0, which DrawPointClouds treats as travel.
                        // Example: "G1 Z0.2 F1200" followed by "G1 X10 Y5 E0.3" yields one entry
                        // ((10, 5, 0.2), 0.3, 1200).
                        var e = match.Groups["E"].Success
                            ? double.Parse(match.Groups["E"].Value, System.Globalization.CultureInfo.InvariantCulture)
                            : 0.0;

                        result[(layerIndex, section, filename)].Add((new Point3d(x, y, z), e, f));
                    }

                }
            }

            return result;
        }

        /// <summary>
        /// フォルダ名から _添え字_ の添え字を抜き出す (e.g. "Layer_12_a" -> 12)。
        /// 見つからなければ 0 を返す。
        /// </summary>
        private int ExtractLayer(string folderName)
        {
            // The first digit run with an underscore on both sides wins: "a_3_b_7_" gives 3, while
            // "Layer_12" gives 0 because no underscore follows the digits.
            var match = Regex.Match(folderName, @"_(\d+)_");
            if (!match.Success)
                return 0;

            return int.Parse(match.Groups[1].Value);
        }

        private int ExtractSection(string fileName)
        {
            // 例: "Layer_3_Section_12" → index=12
            var match = Regex.Match(fileName, @".*_(\d+)$");
            // The greedy .* makes the last underscore-number at the end of the name count, e.g.
            // "Part_2_7" gives 7; a name such as "Section12" gives 0.
            if (!match.Success)
                return 0;

            return int.Parse(match.Groups[1].Value);
        }

        /// <summary>
        /// 解析済みのジオメトリを Rhino 上に POINTCLOUD / POLYLINE として描画
        /// </summary>
        private void DrawPointClouds(
            RhinoDoc doc,
            Layer parentLayer,
            Dictionary<(int layerIndex, int sectionIndex, string fileName), List<(Point3d pos, double ext, double feed)>> pointData)
        {
            // 押し出し量の範囲（0 以外）を事前計算
            var extrusions = pointData.Values
                .SelectMany(v => v.Select(t => t.ext))
                .Where(e => e != 0.0)
                .ToList();
            // Zeros are excluded so travel moves do not pull the minimum down; any non-zero E
            // counts, negative ones included. Example: E values 0, 0.2 and 0.8 give a range of 0.2
            // to 0.8. With no extruding points, the defaults 0 and 1 are never used.
            double minExtrusion = extrusions.Count > 0 ? extrusions.Min() : 0.0;
            double maxExtrusion = extrusions.Count > 0 ? extrusions.Max() : 1.0;

            // (レイヤー, セクション) ごとにまとめ、レイヤー順・セクション順に描画
            var groups = pointData
                .GroupBy(k => (k.Key.layerIndex, k.Key.sectionIndex))
                .OrderBy(g => g.Key.layerIndex)
                .ThenBy(g => g.Key.sectionIndex);

            // Grouping by layer and section merges all files that share those numbers into one
            // point cloud, and travel points keep accumulating across file boundaries within a
            // group.
            foreach (var group in groups)
            {
                var layerIdx = group.Key.layerIndex;
                var sectionIdx = group.Key.sectionIndex;

                // レイヤー名: "Layer_{layerIdx}"
                var layerName = $"Layer_{layerIdx}";
                // The child layer is looked up or created once per group, so several sections of
                // one layer share the same Layer_n.
                var rhinoLayerIndex = EnsureChildLayer(doc, parentLayer, layerName);

                // 押し出し量に応じて色分けされた POINTCLOUD を作成（一括追加用）
                var pointCloud = new PointCloud();

                // 移動（E=0）区間のポリライン
                var currentSegment = new List<Point3d>(); // 現在蓄積中のポリライン

                foreach (var kv in group)
                {
                    var objectName = $"L_{kv.Key.layerIndex}, S_{kv.Key.sectionIndex}";

                    foreach (var (pt, ext, _) in kv.Value)
                    {
                        // Travel points also go into the cloud in white, so the cloud holds every
                        // parsed point of the group.
                        if (ext == 0) // 移動（E=0）
                        {
                            currentSegment.Add(pt);

                            // POINTCLOUD には白で追加
                            pointCloud.Add(pt, Color.White);
                        }
                        else
                        {
                            // ここまでの移動区間を線として確定
                            if (currentSegment.Count > 1)
                            {
                                // A travel run is drawn only when it has at least two points and
                                // is then cleared; the extruding point itself is not added to any
                                // polyline.
                                DrawPolyline(doc, currentSegment, Color.White, rhinoLayerIndex, objectName);
                                // 次の区間用にクリア
                                currentSegment.Clear();
                            }

                            // 押し出し量に応じて赤～青を補間
                            var col = GetColorByExtrusion(ext, minExtrusion, maxExtrusion);

                            // POINTCLOUD にも色付きでポイント追加
                            pointCloud.Add(pt, col);
                        }
                    }
                }

                // 最後に残っている移動区間を線として出す
                if (currentSegment.Count > 1)
                {
                    // This gives the same L_n, S_m name as objectName, since every file in a group
                    // carries the group's indices.
                    var groupName = $"L_{layerIdx}, S_{sectionIdx}";
                    DrawPolyline(doc, currentSegment, Color.White, rhinoLayerIndex, groupName);
                }

                // 集めたポイントをまとめて追加
                var guid = doc.Objects.AddPointCloud(pointCloud);
                // AddPointCloud returns Guid.Empty on failure; otherwise layer and name are set on
                // the found object, and CommitChanges stores them.
                if (guid != Guid.Empty)
                {
                    var rhObj = doc.Objects.Find(guid);
                    rhObj.Attributes.LayerIndex = rhinoLayerIndex;
                    rhObj.Attributes.Name = $"L_{layerIdx}, S_{sectionIdx}";
                    rhObj.CommitChanges();
                }
            }
        }

        /// <summary>
        /// 指定した点列から折れ線を1本追加するヘルパー
        /// </summary>
        private void DrawPolyline(
            RhinoDoc doc,
            List<Point3d> points,
            Color color,
            int layerIndex,
            string objectName)
        {
            // The count check repeats the caller's rule that a polyline needs at least two points.
            var polyline = new Polyline(points);
            if (polyline.Count > 1)
            {
                var guid = doc.Objects.AddPolyline(polyline);
                if (guid != Guid.Empty)
                {
                    var rhPolyline = doc.Objects.Find(guid);
                    rhPolyline.Attributes.LayerIndex = layerIndex;
                    // Setting the colour source to the object means the line keeps the given
                    // colour instead of following the layer colour.
                    rhPolyline.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                    rhPolyline.Attributes.ObjectColor = color;
                    rhPolyline.Attributes.Name = objectName;
                    rhPolyline.CommitChanges();
                }
            }
        }

        // ======================
        // レイヤー操作
        // ======================

        /// <summary>root名のレイヤーをルートに用意して返す。</summary>
        private Layer EnsurePreviewRoot(RhinoDoc doc, string rootName)
        {
            // An existing layer with this name is reused; otherwise a new layer is added in white
            // and fetched through the index Add returns.
            var root = doc.Layers.FindName(rootName);
            if (root == null)
            {
                int idx = doc.Layers.Add(rootName, Color.White);
                root = doc.Layers[idx];
            }
            return root;
        }

        /// <summary>前回生成物（子レイヤー＋その配下オブジェクト）を完全に消します。</summary>
        private void ClearPreviewRootChildren(RhinoDoc doc, Layer parent)
        {
            // 親にぶら下がるオブジェクトを削除
            var childObjs = doc.Objects.FindByLayer(parent);
            if (childObjs != null)
            {
                // ToArray takes a snapshot first, so deleting objects does not alter the sequence
                // being walked.
                foreach (var ro in childObjs.ToArray())
                    doc.Objects.Delete(ro, quiet: true);
            }

            // 親の直下子レイヤー（Layer_{n}）をすべて削除
            var childLayers = doc.Layers.Where(l => l.ParentLayerId == parent.Id).ToList();
            // Only direct children of the root are removed, and each layer's objects are deleted
            // before the layer so it is empty when Delete is called.
            foreach (var lyr in childLayers)
            {
                var objs = doc.Objects.FindByLayer(lyr);
                if (objs != null)
                {
                    foreach (var ro in objs.ToArray())
                        doc.Objects.Delete(ro, quiet: true);
                }
                doc.Layers.Delete(lyr);
            }
        }

        /// <summary>親レイヤー直下に子レイヤーを用意して index を返す。</summary>
        private int EnsureChildLayer(RhinoDoc doc, Layer parent, string childName)
        {
            // 同名の子を直下から探す
            var child = doc.Layers.FirstOrDefault(l =>
                l.Name == childName && l.ParentLayerId == parent.Id);

            // A child is matched by exact, case-sensitive name and by parent id, so a layer with
            // the same name elsewhere in the table is not reused.
            if (child != null)
                return child.Index;

            // 無ければ作る（親に紐づける）
            var newChild = new Layer
            {
                Name = childName,
                ParentLayerId = parent.Id,
                Color = Color.White
            };
            // Add returns the new layer's index, which callers use directly as an object's layer
            // index.
            return doc.Layers.Add(newChild);
        }

        /// <summary>
        /// 押し出し量に応じて赤～青を補間して返すだけ。単位系には一切依存しない。
        /// min と max が等しい場合は赤になる。
        /// </summary>
        private Color GetColorByExtrusion(double extrusion, double minExtrusion, double maxExtrusion)
        {
            // あらかじめ計算した extrusion の最小・最大 (G-codeの単位による)

            // 0 割り防止
            if (Math.Abs(maxExtrusion - minExtrusion) < 1e-9)
                return Color.Red; // 全部 赤

            // 0.0～1.0 に正規化
            double ratio = (extrusion - minExtrusion) / (maxExtrusion - minExtrusion);
            ratio = Math.Max(0.0, Math.Min(1.0, ratio)); // 0～1にクランプ

            // Example: min 0.2, max 0.8 and extrusion 0.5 give ratio 0.5, so red and blue are both
            // 127 after truncation; the lowest value is pure blue and the highest pure red.
            int rVal = (int)(ratio * 255);
            int bVal = (int)((1.0 - ratio) * 255);

            return Color.FromArgb(255, rVal, 0, bVal);
        }
    }
}
