/*
 * Drives the template, soil-wall block and block insert/replace commands inside a Rhino host
 * through HostRun, feeding command-line tokens and dialog answers as strings. Each test starts
 * from the template file next to the plugin assembly, from an empty document, or from a JSON
 * description built by DocWithBlocks. It then runs commands and reads the placed instances back
 * through Instances, Placed and Ids, which all list them in object-table order. Assertions check
 * printed messages, instance transforms, layers and user strings. Dispose deletes the temporary
 * files after each test, because xUnit disposes the class instance once per test.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Xunit;

namespace MIVENIX.Tests
{
    // Jobs 2 (mivenixOpenTemplateFromAssets), 5 (mivenixBlockInsertOrReplace), 9 (mivenixCreateSoilWallBlocks).
    public class TemplateAndBlockJobsTests : IDisposable
    {
        /// <summary>
        /// The asset path is resolved beside the plugin assembly. The first test compares its
        /// opened copy byte for byte against this file, and other tests open it directly.
        /// </summary>
        static readonly string TemplatePath = Path.Combine(
            Path.GetDirectoryName(typeof(MIVENIXPlugin).Assembly.Location), "assets", "MIVENIX_template.3dm");

        /// <summary>
        /// xUnit calls this after every test, so files made by TempPath in one test do not outlive
        /// it.
        /// </summary>
        public void Dispose() => HostRun.DeleteTemps();

        /// <summary>
        /// Only block instances are kept, so curves or text in the same document never shift the
        /// indices the tests use, such as x[0] and x[6].
        /// </summary>
        static InstanceObject[] Instances(RhinoDoc doc) => doc.Objects.OfType<InstanceObject>().ToArray();

        // "name x y" of each instance, in document order.
        static string[] Placed(RhinoDoc doc) => Instances(doc)
            .Select(i => $"{i.InstanceDefinition.Name.Substring(8)} {i.InstanceXform.M03:0.#} {i.InstanceXform.M13:0.#}").ToArray();

        /// <summary>
        /// The ids are space-joined, so they can be typed straight into a command's object pick,
        /// for example "mivenixGenerateSoilWallCurves {ids} _Enter".
        /// </summary>
        static string Ids(RhinoDoc doc) => string.Join(" ", Instances(doc).Select(i => i.Id));

        // A document holding the named block definitions (each one short line), plus extra JSON members.
        static RhinoDoc DocWithBlocks(string extra, params string[] names) => HostRun.OpenDoc(
            "{ \"strings\": { \"InnerWallHeight\": \"2400\", \"OuterWallHeight\": \"3000\" }, \"blocks\": [" +
            string.Join(",", names.Select(n => $"{{ \"name\": \"3DPwall_{n}\", \"objects\": [ {{ \"curve\": {{ \"points\": [[0,0],[100,0]] }} }} ] }}")) +
            "]" + extra + " }");

        /// <summary>
        /// Covers the whole chain on a fresh copy of the template: copy and open it, lay the
        /// blocks, then run the curve, solid, volume and path commands on the same seven instances.
        /// </summary>
        [Fact]
        public void OpenTemplate_OpensACopy_SoilWallJobsRunOnIt()
        {
            HostRun.NewDoc();
            var dest = Path.Combine(HostRun.TempPath("mivenix-"), "house.3dm");
            // "2" answers the template list and dest answers the save-location prompt. The command
            // writes the copy there and opens it.
            var output = HostRun.Run("mivenixOpenTemplateFromAssets", "2", dest);

            Assert.Contains("MIVENIX_template.3dm", output);
            // Byte equality shows the file on disk is an exact copy of the asset, not a file
            // written back by Rhino.
            Assert.Equal(File.ReadAllBytes(TemplatePath), File.ReadAllBytes(dest));
            var doc = RhinoDoc.ActiveDoc;
            // The active document is now the copy, so every later command in this test changes
            // dest and never touches the asset.
            Assert.Equal(dest, doc.Path);

            // The copy carries the blocks, heights and layers the soil-wall jobs need (jobs 9-13).
            HostRun.Run("mivenixCreateSoilWallBlocks 0,0 1820,0 1820,910 _Enter");
            Assert.Equal(7, Instances(doc).Length);
            var ids = Ids(doc);
            output = HostRun.Run($"mivenixGenerateSoilWallCurves {ids} _Enter");
            Assert.Contains("[図面::土壁::外形線_下部] 閉曲線数: 7", output);
            Assert.Contains("[図面::土壁::外形線_上部] 閉曲線数: 7", output);
            Assert.Equal(7, HostRun.OnLayer(doc, "図面::土壁::ハッチ_上部").Length);
            Assert.Contains("✅ 14 ソリッドを 'モデル::土壁' に bake しました。", HostRun.Run($"mivenixGenerateSoilWallSolids {ids} _Enter"));
            // "19" answers the dialog that this command opens after the pick.
            output = HostRun.Run($"mivenixComputeWallPathAndVolume {ids} _Enter", "19");
            Assert.Contains("=== 3DP 壁パス集計結果 ===", output);
            Assert.Contains("断熱材体積    : 0.635635 m³", output); // 0.25025 m² of 断熱充填範囲 × 2.54 m
            output = HostRun.Run($"mivenixGenerateSoilWallPaths {ids} _Enter", "");
            Assert.Contains("✅ 下部パス: 3 本", output);
            // 3 × 127 + 3 × 23 = 381 + 69 = 450 path objects on the path layer.
            Assert.Equal(3 * 127 + 3 * 23, HostRun.OnLayer(doc, "図面::土壁::パス").Length);
        }

        [Fact]
        public void OpenTemplate_CancelInEitherDialog_CopiesAndOpensNothing()
        {
            var doc = HostRun.NewDoc();
            // The first run answers "3" in the template list. The second picks a template ("1
            // activate 1") and then gives an empty answer to the save-location prompt.
            var output = HostRun.Run("mivenixOpenTemplateFromAssets", "3", "mivenixOpenTemplateFromAssets", "1 activate 1", "");

            // Splitting on the list header and subtracting one counts how often it appeared:
            // twice, once for each run.
            Assert.Equal(2, output.Split(new[] { "=== テンプレートを選択 ===" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("テンプレートの保存先を選択", output);
            // The same document object is still active, so neither cancelled run opened a file.
            Assert.Same(doc, RhinoDoc.ActiveDoc);
        }

        [Fact]
        public void CreateSoilWallBlocks_LaysEndsModulesAndCorner()
        {
            // The template is opened directly here; the copy command is not used.
            var doc = HostRun.OpenFile(TemplatePath);
            // Path: 2000 along X to the corner, then 1000 up Y.
            HostRun.Run("mivenixCreateSoilWallBlocks 0,0 2000,0 2000,1000 _Enter");

            Assert.Equal(new[] { "Mid-I-N 455 0", "Mid-E-N 910 0", "Mid-I-N 1365 0", "RightCap-E-N 0 0",
                "RightCap-I-N 2000 0", "Mid-I-N 2000 455", "LeftCap-E-N 2000 1000" }, Placed(doc));
            // M00 and M10 are where the block's local X axis lands in world X and Y.
            var x = Instances(doc).Select(i => (i.InstanceXform.M00, i.InstanceXform.M10)).ToArray();
            Assert.Equal((-1.0, 0.0), x[0]);       // modules face back along the path
            // The last instance lies on the Y leg, so its local X maps to world −Y.
            Assert.Equal((0.0, -1.0), x[6]);
            Assert.All(Instances(doc), i =>
            {
                // Neither height was typed here, so 2540 and 3000 come from the opened document.
                // The junction test likewise gets the 2400 set in DocWithBlocks' strings.
                Assert.Equal("2540", i.Attributes.GetUserString("InnerWallHeight"));
                Assert.Equal("3000", i.Attributes.GetUserString("OuterWallHeight"));
            });
        }

        [Fact]
        public void CreateSoilWallBlocks_MissingBlocks_UndoAndHeightOptions()
        {
            HostRun.NewDoc();
            // A new empty document has no 3DPwall_ definitions, so the command stops before asking
            // for points.
            Assert.Contains("必要なブロックが見つかりません。", HostRun.Run("mivenixCreateSoilWallBlocks"));

            // The six end and Mid definitions are enough for a straight run; junction blocks are
            // left out.
            var doc = DocWithBlocks("", "LeftCap-I-N", "LeftCap-E-N", "RightCap-I-N", "RightCap-E-N", "Mid-I-N", "Mid-E-N");
            // The first Undo drops 3000,0. The second finds only the start point and is refused.
            // 910,0 then ends a 910-long run. InnerH is given inline, while OuterH takes its value
            // as the next token.
            var output = HostRun.Run("mivenixCreateSoilWallBlocks 0,0 3000,0 Undo Undo 910,0 InnerH=2000 OuterH 2600 _Enter");

            Assert.Contains("取り消せる点がありません。", output);
            Assert.Equal(new[] { "Mid-E-N 455 0", "RightCap-I-N 0 0", "LeftCap-I-N 910 0" }, Placed(doc));
            Assert.All(Instances(doc), i =>
            {
                Assert.Equal("2000", i.Attributes.GetUserString("InnerWallHeight"));
                Assert.Equal("2600", i.Attributes.GetUserString("OuterWallHeight"));
            });
        }

        [Fact]
        public void CreateSoilWallBlocks_JunctionSwapsMid_RevertsOnTooFewPoints()
        {
            // The extra member adds an instance m1 of Mid-E-N at 0,1000 that carries a Note user
            // string, plus the two JctLeft definitions.
            var doc = DocWithBlocks(", \"objects\": [ { \"name\": \"m1\", \"block\": { \"name\": \"3DPwall_Mid-E-N\", \"point\": [0,1000] }, " +
                "\"userStrings\": { \"Note\": \"x\" } } ]",
                "LeftCap-I-N", "LeftCap-E-N", "RightCap-I-N", "RightCap-E-N", "Mid-I-N", "Mid-E-N", "JctLeft-N-N", "JctLeft-E-N");

            // Picking the junction but no point leaves fewer than two points, so the run is
            // refused.
            var output = HostRun.Run("mivenixCreateSoilWallBlocks Junction m1 _Enter");
            Assert.Contains("点が不足しています（2点以上必要）。", output);
            // On refusal m1 stays the plain Mid with its Note, so the swap happens only when the
            // run succeeds.
            Assert.Equal(new[] { "Mid-E-N 0 1000" }, Placed(doc));
            Assert.Equal("x", Instances(doc)[0].Attributes.GetUserString("Note"));

            // An exterior Mid becomes the -E- junction; the wall starts at its origin, without a right cap.
            HostRun.Run($"mivenixCreateSoilWallBlocks Junction {Ids(doc)} 0,2000 OuterH=2800 _Enter");
            // The junction takes m1's place at 0,1000. The wall then runs to 0,2000: one Mid at
            // 1000 + 455 = 1455 and a LeftCap-I at the end.
            Assert.Equal(new[] { "JctLeft-E-N 0 1000", "Mid-E-N 0 1455", "LeftCap-I-N 0 2000" }, Placed(doc));
            var jct = Instances(doc)[0].Attributes;
            // The swapped instance keeps m1's own user strings and gains the height keys.
            Assert.Equal("x", jct.GetUserString("Note"));
            // Only OuterH was overridden, so InnerWallHeight falls back to the document's 2400.
            Assert.Equal("2400", jct.GetUserString("InnerWallHeight"));
            Assert.All(Instances(doc), i => Assert.Equal("2800", i.Attributes.GetUserString("OuterWallHeight")));
        }

        [Fact]
        public void BlockInsertOrReplace_PlacesByDirection_ReplacesPicked()
        {
            var doc = HostRun.OpenFile(TemplatePath);
            // 3DPwall → Mid-I-N, OK; base point, a direction snapped from 42° to 45°, Enter ends.
            HostRun.Run("mivenixBlockInsertOrReplace NewPlacement", "2 row 1", "3 row 4", "4", "0,0", "1000,900", "");

            // Single proves the empty answer after the direction ended the loop after one
            // placement.
            var placed = Instances(doc).Single();
            Assert.Equal("3DPwall_Mid-I-N", placed.InstanceDefinition.Name);
            var xf = placed.InstanceXform;
            Assert.Equal(Math.Sqrt(0.5), xf.M01, 9);   // local +Y points along (1,1)
            Assert.Equal(Math.Sqrt(0.5), xf.M11, 9);
            // Local X lands on (√½, −√½), a quarter turn clockwise from local +Y, so the block is
            // rotated, not skewed.
            Assert.Equal(Math.Sqrt(0.5), xf.M00, 9);
            Assert.Equal(-Math.Sqrt(0.5), xf.M10, 9);

            // Here the direction prompt is answered empty, and the block still lands at 500,0, as
            // Placed checks later.
            HostRun.Run("mivenixBlockInsertOrReplace NewPlacement", "2 row 1", "3 row 4", "4", "500,0", "", "");
            var layer = doc.Layers.FindByFullPath("図面::平面図::壁", -1);
            foreach (var i in Instances(doc))
            {
                // Both instances are moved onto the wall layer first, so the next asserts can show
                // that replacement keeps a non-default layer.
                var a = i.Attributes.Duplicate(); a.LayerIndex = layer;
                doc.Objects.ModifyAttributes(i.Id, a, true);
            }
            // Both ids are picked. "1=mid-e" sets dialog field 1, then a row is chosen and
            // confirmed with "enter".
            var output = HostRun.Run($"mivenixBlockInsertOrReplace ReplaceExisting {Ids(doc)} _Enter", "1=mid-e", "2 row 1", "3 row 1", "enter");

            Assert.Contains("差し替え完了：2 件。", output);
            // Names change to Mid-E-N while each insertion point stays.
            Assert.Equal(new[] { "Mid-E-N 0 0", "Mid-E-N 500 0" }, Placed(doc));
            // The rotation of the 45° block carries over to its replacement.
            Assert.Equal(xf.M10, Instances(doc)[0].InstanceXform.M10);
            Assert.All(Instances(doc), i => Assert.Equal(layer, i.Attributes.LayerIndex));
        }

        [Fact]
        public void BlockInsertOrReplace_UndoBlockChangeAndCancel()
        {
            var doc = HostRun.OpenFile(TemplatePath);
            // Trace: a block from row 6 is placed at 0,0 and the direction is skipped. The first
            // Undo removes it and the second is refused. BlockChange with "esc" keeps the block,
            // which is placed at 100,0. BlockChange with row 1 switches blocks for 200,0, and the
            // final empty answers end the command.
            var output = HostRun.Run("mivenixBlockInsertOrReplace NewPlacement", "2 row 1", "3 row 6", "4",
                "0,0", "", "Undo", "Undo", "BlockChange", "esc", "100,0", "", "BlockChange", "2 row 1", "3 row 1", "enter", "200,0", "", "");

            Assert.Contains("Undoできる挿入がありません。", output);
            Assert.Equal(new[] { "RightCap-I-N 100 0", "LeftCap-E-N 200 0" }, Placed(doc));

            // Escape in the first dialog of either mode leaves the two instances as they were.
            HostRun.Run("mivenixBlockInsertOrReplace NewPlacement", "esc");
            HostRun.Run($"mivenixBlockInsertOrReplace ReplaceExisting {Ids(doc)} _Enter", "esc");
            Assert.Equal(new[] { "RightCap-I-N 100 0", "LeftCap-E-N 200 0" }, Placed(doc));

            HostRun.NewDoc();
            // A new document has no block definitions at all, so NewPlacement stops with this
            // message.
            Assert.Contains("利用可能なブロック定義がありません。", HostRun.Run("mivenixBlockInsertOrReplace NewPlacement"));
        }
    }
}
