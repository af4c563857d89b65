/*
 * Tests the soil-wall commands on small documents built from JSON with block instances. Some are
 * nested, and one is turned a quarter turn and moved to (2000,0), so the results show whether
 * geometry is mapped through each instance's transform. Each test reads the command log and the
 * objects on the output layers: outlines and solid hatches, solids extruded between the inner and
 * outer wall heights, path and volume totals, and stacked print paths with their direction and
 * bridging rules.
 */
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace MIVENIX.Tests
{
    /// <summary>Jobs 10-13: outlines, solids, path totals and print paths from soil-wall blocks.</summary>
    public class SoilWallJobsTests : System.IDisposable
    {
        /// <summary>
        /// This is the layer prefix inside the blocks: Crv puts each curve on a sublayer under it,
        /// where the commands look for their input.
        /// </summary>
        const string Blk = "図面::土壁ブロック::";
        // A quarter turn about Z, then a move to (2000, 0): local (x, y) lands at (2000 - y, x).
        const string Turned = "'transform': [[0,-1,0,2000],[1,0,0,0],[0,0,1,0],[0,0,0,1]]";

        public void Dispose() => HostRun.DeleteTemps();

        /// <summary>
        /// Lets the JSON be written with single quotes: every ' becomes " before parsing, so no
        /// value may contain an apostrophe.
        /// </summary>
        static RhinoDoc Doc(string json) => HostRun.OpenDoc(json.Replace('\'', '"'));

        /// <summary>
        /// Builds a curve object on a layer under Blk; closed marks the polyline closed, as the
        /// upper section and the insulation square need.
        /// </summary>
        static string Crv(string layer, string pts, bool closed = false)
            => "{ 'layer': '" + Blk + layer + "', 'curve': { 'points': " + pts + ", 'closed': " + (closed ? "true" : "false") + " } }";

        /// <summary>
        /// Unions the boxes of every object on a layer, starting from BoundingBox.Empty. The lambda
        /// returns the changed copy because BoundingBox is a struct.
        /// </summary>
        static BoundingBox Box(RhinoDoc doc, string layer)
            => HostRun.OnLayer(doc, layer).Select(o => o.Geometry.GetBoundingBox(true)).Aggregate(BoundingBox.Empty, (a, b) => { a.Union(b); return a; });

        static void AssertBox(BoundingBox b, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // All six coordinates are compared in one array, so a failure shows the whole box.
            Assert.Equal(new[] { x0, y0, z0, x1, y1, z1 }, new[] { b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z });
        }

        [Fact]
        public void GenerateSoilWallCurves_JoinsSectionsIntoOutlinesAndSolidHatches()
        {
            // The lower section comes as four loose lines, the upper as one closed rectangle.
            var doc = Doc("{ 'blocks': [ { 'name': 'W', 'objects': [ "
                + Crv("下部::断面", "[[0,0],[455,0]]") + "," + Crv("下部::断面", "[[455,0],[455,130]]") + ","
                + Crv("下部::断面", "[[455,130],[0,130]]") + "," + Crv("下部::断面", "[[0,130],[0,0]]") + ","
                + Crv("上部::断面", "[[0,0],[455,0],[455,100],[0,100]]", true) + " ] } ],"
                + " 'objects': [ { 'name': 'a', 'block': { 'name': 'W', 'point': [0,0,0] } },"
                + " { 'name': 'b', 'block': { 'name': 'W', " + Turned + " } } ] }");

            // Instance a sits at the origin and b is turned, so b's lower section, local y 0..130,
            // maps to X 2000-130 = 1870 up to 2000. Hence the two min X values, 0 and 1870.
            string log = HostRun.Run("mivenixGenerateSoilWallCurves a b _Enter");

            Assert.Contains("[図面::土壁::外形線_下部] 閉曲線数: 2", log);
            Assert.Contains("[図面::土壁::外形線_上部] 閉曲線数: 2", log);
            var lower = HostRun.OnLayer(doc, "図面::土壁::外形線_下部").Select(o => (Curve)o.Geometry).ToArray();
            Assert.All(lower, c => Assert.True(c.IsClosed));
            Assert.Equal(new[] { 0.0, 1870.0 }, lower.Select(c => c.GetBoundingBox(true).Min.X).OrderBy(x => x));
            // The upper outline spans X 0 from a up to 2000 from b, and Y 0..455 from b's turned
            // 455 mm length.
            AssertBox(Box(doc, "図面::土壁::外形線_上部"), 0, 0, 0, 2000, 455, 0);
            var hatches = HostRun.OnLayer(doc, "図面::土壁::ハッチ_下部").Concat(HostRun.OnLayer(doc, "図面::土壁::ハッチ_上部"))
                .Select(o => (Hatch)o.Geometry).ToArray();
            // Four hatches: one per closed outline, for two instances on each of the two hatch
            // layers.
            Assert.Equal(4, hatches.Length);
            Assert.All(hatches, h => Assert.Equal((doc.HatchPatterns.FindName("Solid").Index, 0.0, 1.0), (h.PatternIndex, h.PatternRotation, h.PatternScale)));
        }

        [Fact]
        public void GenerateSoilWallCurves_NestedBlockInTurnedInstance_LandsWhereTheInstancePutsIt()
        {
            // N sits at (1000, 0) inside W; W is turned and moved, so N's corner (0, 0) lands at (2000, 1000).
            var doc = Doc("{ 'blocks': [ { 'name': 'N', 'objects': [ " + Crv("下部::断面", "[[0,0],[100,0],[100,50],[0,50]]", true) + " ] },"
                + " { 'name': 'W', 'objects': [ { 'block': { 'name': 'N', 'point': [1000,0,0] } } ] } ],"
                + " 'objects': [ { 'name': 'w', 'block': { 'name': 'W', " + Turned + " } } ] }");

            HostRun.Run("mivenixGenerateSoilWallCurves w _Enter");

            // N's 100×50 rectangle lies at local x 1000..1100, y 0..50 in W, so it lands at X
            // 2000-50..2000 = 1950..2000 and Y 1000..1100.
            AssertBox(Box(doc, "図面::土壁::外形線_下部"), 1950, 1000, 0, 2000, 1100, 0);
        }

        [Fact]
        public void GenerateSoilWallSolids_ExtrudesLowerToInnerAndUpperFromInnerToOuter()
        {
            var doc = Doc("{ 'blocks': [ { 'name': 'W', 'objects': ["
                + " { 'layer': '" + Blk + "下部::モデルベース', 'brep': { 'faces': [ [[0,0],[455,0],[455,130],[0,130]] ] } },"
                + " { 'layer': '" + Blk + "上部::モデルベース', 'brep': { 'faces': [ [[0,0],[455,0],[455,100],[0,100]] ] } } ] } ],"
                + " 'objects': [ { 'name': 'a', 'block': { 'name': 'W', " + Turned + " }, 'userStrings': { 'InnerWallHeight': '2400', 'OuterWallHeight': '3000' } },"
                + " { 'name': 'z', 'block': { 'name': 'W', 'point': [5000,0,0] }, 'userStrings': { 'InnerWallHeight': '0', 'OuterWallHeight': '3000' } } ] }");

            string log = HostRun.Run("mivenixGenerateSoilWallSolids a z _Enter");

            Assert.Contains("✅ 2 ソリッドを 'モデル::土壁' に bake しました。", log);
            var boxes = HostRun.OnLayer(doc, "モデル::土壁").Select(o => (Brep)o.Geometry)
                .Select(b => { Assert.True(b.IsSolid); return b.GetBoundingBox(true); }).OrderBy(b => b.Min.Z).ToArray();
            // Only two solids result: z, with InnerWallHeight 0, adds none, and the log counts the
            // same two.
            Assert.Equal(2, boxes.Length);
            // Instance a is turned. Its lower face (y 0..130) becomes X 1870..2000, extruded from
            // 0 to InnerWallHeight 2400; its upper face (y 0..100) becomes X 1900..2000, from 2400
            // to OuterWallHeight 3000.
            AssertBox(boxes[0], 1870, 0, 0, 2000, 455, 2400);
            AssertBox(boxes[1], 1900, 0, 2400, 2000, 455, 3000);
        }

        // 3DPwall_T: a 1000 path at depth 0 (inner), one in a nested block (outer), a 1 m² insulation square.
        const string PathDoc = "{ 'blocks': [ { 'name': 'O', 'objects': [ {OUTER} ] },"
            + " { 'name': '3DPwall_T', 'objects': [ {INNER}, { 'block': { 'name': 'O', 'point': [0,0,0] } }, {INSUL} ] },"
            + " { 'name': 'Other', 'objects': [ {INNER} ] } ],"
            + " 'objects': [ { 'name': 'w', 'block': { 'name': '3DPwall_T', " + Turned + " }, 'userStrings': { 'InnerWallHeight': '200', 'OuterWallHeight': '0.3m' } },"
            + " { 'name': 'x', 'block': { 'name': 'Other', 'point': [0,0,0] } } ] }";

        /// <summary>
        /// pathLayer names the path sublayers; a name without パス leaves the document with no path
        /// curves for the path commands to find.
        /// </summary>
        static RhinoDoc PathVolumeDoc(string pathLayer) => Doc(PathDoc
            .Replace("{OUTER}", Crv("上部::" + pathLayer, "[[0,50],[1000,50]]"))
            .Replace("{INNER}", Crv("下部::" + pathLayer, "[[0,0],[1000,0]]"))
            .Replace("{INSUL}", Crv("断熱充填範囲", "[[0,0],[1000,0],[1000,1000],[0,1000]]", true)));

        [Fact]
        public void ComputeWallPathAndVolume_PrintsTotalsFromPathsHeightsAndPrice()
        {
            PathVolumeDoc("パス");

            // Dialog: [7] unit price, [19] OK. Layers of 20 mm: inner 200/20 = 10, outer (300-200)/20 = 5.
            // Bead 40·20 + π·10² = 1114.159 mm²; 15 m × 0.001114159 m² = 0.016712 m³; × 100000 = 1671 円.
            string log = HostRun.Run("mivenixComputeWallPathAndVolume w x _Enter", "7=100000", "19");

            // x is an Other instance, not 3DPwall_, so it adds nothing. The 0.2 m³ insulation
            // equals the 1 m² square times the 0.2 m InnerWallHeight. \r is stripped so the match
            // holds with either line ending.
            Assert.Contains("=== 3DP 壁パス集計結果 ===\nインナー総延長: 10.000 m\nアウター総延長: 5.000 m\nパス全長      : 15.000 m\n"
                + "体積          : 0.016712 m³\n金額          : 1,671 円\n断熱材体積    : 0.200000 m³", log.Replace("\r", ""));
        }

        [Fact]
        public void SoilWallCommands_WithNothingToWorkOn_WarnAndAddNothing()
        {
            // With the paths on 線 sublayers, every command below finds nothing to work on.
            var doc = PathVolumeDoc("線");
            int before = doc.Objects.Count();

            Assert.Contains("⚠️ 対象レイヤーの曲線が見つからなかった。", HostRun.Run("mivenixGenerateSoilWallCurves w _Enter"));
            Assert.Contains("⚠️ 押し出しソリッドが作成できませんでした。", HostRun.Run("mivenixGenerateSoilWallSolids w _Enter"));
            Assert.Contains("⚠️ パス曲線が見つかりませんでした。", HostRun.Run("mivenixGenerateSoilWallPaths w _Enter"));
            // Only x is picked, and its block name lacks the 3DPwall_ prefix.
            Assert.Contains("⚠️ '3DPwall_' で始まるブロックが選択されていません。", HostRun.Run("mivenixComputeWallPathAndVolume x _Enter"));
            Assert.Contains("⚠️ レイヤー名に『パス』を含むカーブが見つかりませんでした。", HostRun.Run("mivenixComputeWallPathAndVolume w _Enter"));
            // None of the five runs added an object.
            Assert.Equal(before, doc.Objects.Count());

            // キャンセル in the dialog prints no totals.
            PathVolumeDoc("パス");
            // Reply 20 presses the cancel button; the log still shows the dialog closing.
            string log = HostRun.Run("mivenixComputeWallPathAndVolume w _Enter", "20");
            Assert.Contains("[closed] 3DP 壁パス集計", log);
            Assert.DoesNotContain("=== 3DP 壁パス集計結果 ===", log);
        }

        /// <summary>
        /// NozzleDiameter and InnerWallHeight come from document strings and OuterWallHeight from
        /// the instance. Layers are NozzleDiameter / 2 = 20 mm apart, so z 20..100 are lower passes
        /// (5) and 120..160 upper (3).
        /// </summary>
        const string PathsDoc = "{ 'strings': { 'NozzleDiameter': '40', 'InnerWallHeight': '100' },"
            + " 'blocks': [ { 'name': 'W', 'objects': [ {LOWER}, {UPPER} ] } ],"
            + " 'objects': [ { 'name': 'w', 'block': { 'name': 'W', " + Turned + " }, 'userStrings': { 'OuterWallHeight': '160' } } ] }";

        // Lower path [[0,0],[1000,0]]; upper pieces as given (default one piece [[0,50],[1000,50]]).
        static RhinoDoc PathsJobDoc(params string[] upper) => Doc(PathsDoc.Replace("{LOWER}", Crv("下部::パス", "[[0,0],[1000,0]]"))
            .Replace("{UPPER}", string.Join(", ", (upper.Length > 0 ? upper : new[] { "[[0,50],[1000,50]]" }).Select(p => Crv("上部::パス", p)))));

        [Fact]
        public void GenerateSoilWallPaths_StacksReversedLowerAndUpperPathsEveryHalfNozzle()
        {
            var doc = PathsJobDoc();

            // The lower path runs (2000,0)→(2000,1000); a click on it reverses it, Enter goes on.
            string log = HostRun.Run("mivenixGenerateSoilWallPaths w _Enter", "2000,500", "");

            Assert.Contains("✅ 下部パス: 1 本", log);
            Assert.Contains("✅ パスを '図面::土壁::パス' に配置しました。上部: 3 本", log);
            var paths = HostRun.OnLayer(doc, "図面::土壁::パス").ToArray();
            // Eight layers from 20 to 160 in 20 mm steps: lower up to InnerWallHeight 100, upper
            // above it.
            Assert.Equal(new[] { 20.0, 40, 60, 80, 100, 120, 140, 160 }, paths.Select(o => ((Curve)o.Geometry).PointAtStart.Z));
            Assert.All(paths, o =>
            {
                var c = (Curve)o.Geometry;
                // Lower passes lie on X 2000 and upper ones on X 1950, local y 50 after the turn.
                // Every pass starts at Y 1000, so the click reversed the upper paths too.
                Assert.Equal(c.PointAtStart.Z < 110 ? 2000 : 1950, c.PointAtStart.X);
                Assert.Equal((1000.0, 0.0), (c.PointAtStart.Y, c.PointAtEnd.Y));
                // Each pass is 1 m long, stored with three decimals.
                Assert.Equal("1.000", o.Attributes.GetUserString("Length(m)"));
            });
        }

        [Fact]
        public void GenerateSoilWallPaths_UpperPiecesBridgedAtTheInnerEnds_AShortPieceKeptWhole()
        {
            // Lower path y 0→1000 (after the turn); upper pieces 0-400 and 600-1000: the second loses 40 (the
            // nozzle) at its inner end, so the pass ends at 1000 and is 400 + 240 + 360 long. Run with a decimal comma.
            var doc = PathsJobDoc("[[0,50],[400,50]]", "[[600,50],[1000,50]]");
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under de-DE the decimal separator is a comma, yet Length(m) must still read 1.000,
            // so the value may not depend on the thread culture. The finally restores the culture
            // so later tests are unaffected.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // The single empty reply skips the direction click, so the paths keep running toward Y
            // 1000.
            try { HostRun.Run("mivenixGenerateSoilWallPaths w _Enter", ""); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            var upper = HostRun.OnLayer(doc, "図面::土壁::パス").Where(o => ((Curve)o.Geometry).PointAtStart.Z > 100).ToArray();
            // There is one curve per upper layer, so the bridge joins both pieces into a single
            // pass.
            Assert.Equal(3, upper.Length);
            Assert.All(upper, o =>
            {
                Assert.Equal(1000, ((Curve)o.Geometry).PointAtEnd.Y, 6);
                Assert.Equal("1.000", o.Attributes.GetUserString("Length(m)"));
            });

            // A middle piece shorter than the nozzle is kept whole: 0-400, 450-470, 640-1000.
            doc = PathsJobDoc("[[0,50],[400,50]]", "[[450,50],[470,50]]", "[[600,50],[1000,50]]");
            // With the short piece the count is nine, three per upper layer, so the pieces are not
            // joined into one curve; still only one curve per layer reaches Y 1000.
            Assert.Contains("上部: 9 本", HostRun.Run("mivenixGenerateSoilWallPaths w _Enter", ""));
            Assert.Equal(3, HostRun.OnLayer(doc, "図面::土壁::パス").Count(o => ((Curve)o.Geometry).PointAtEnd.Y == 1000 && ((Curve)o.Geometry).PointAtStart.Z > 100));
        }

        [Fact]
        public void GenerateSoilWallPaths_DirectionStep_OffCurveClickKeepsDirectionAndEscCancels()
        {
            var doc = PathsJobDoc();

            // The click at X 1500 is 500 mm off the lower path at X 2000, so the direction stays
            // and every pass starts at Y 0.
            HostRun.Run("mivenixGenerateSoilWallPaths w _Enter", "1500,500", "");
            Assert.All(HostRun.OnLayer(doc, "図面::土壁::パス"), o => Assert.Equal(0, ((Curve)o.Geometry).PointAtStart.Y));

            doc = PathsJobDoc();
            // Cancel after a reversing click ends the command before any path is placed.
            HostRun.Run("mivenixGenerateSoilWallPaths w _Enter", "2000,500", "_Cancel");
            Assert.Empty(HostRun.OnLayer(doc, "図面::土壁::パス"));
        }
    }
}
