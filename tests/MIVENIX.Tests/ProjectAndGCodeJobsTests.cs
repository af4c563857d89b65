/*
 * Tests the project and G-code commands end to end on one four-curve document. A project is
 * created, its blocks are picked into sections of a phase with a printer position, and G-code is
 * written from an xlsx profile. The written files are then summed into a spreadsheet and previewed
 * as point clouds. The helpers chain these steps, so Generate rebuilds the project and phase
 * before each G-code run. Dispose deletes the HostRun temp folders after each test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace MIVENIX.Tests
{
    /// <summary>Jobs 14-18: print project, phase setting, G-code writing, analysis and preview.</summary>
    public class ProjectAndGCodeJobsTests : IDisposable
    {
        // Two blocks at two heights; the block at x 0 is a bow-tie (self-crossing) at z 0, a square at z 20.
        const string Doc = @"{ ""objects"": [
 { ""name"": ""a0"", ""curve"": { ""points"": [[0,200],[1000,1200],[1000,200],[0,1200]], ""closed"": true } },
 { ""name"": ""b0"", ""curve"": { ""points"": [[3000,200],[4000,200],[4000,1200],[3000,1200]], ""closed"": true } },
 { ""name"": ""a1"", ""curve"": { ""points"": [[0,200,20],[1000,200,20],[1000,1200,20],[0,1200,20]], ""closed"": true } },
 { ""name"": ""b1"", ""curve"": { ""points"": [[3000,200,20],[4000,200,20],[4000,1200,20],[3000,1200,20]], ""closed"": true } } ] }";
        /// <summary>
        /// Layer prefix of the first project, Test; the leading 0_ is its number, and a second
        /// project in the same document gets 1_.
        /// </summary>
        const string P = "_Project::0_Test::";

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so every test's
        /// temp folders are removed whether it passed or failed.
        /// </summary>
        public void Dispose() => HostRun.DeleteTemps();

        /// <summary>
        /// Makes a fresh folder under a HostRun temp name, so each G-code run, workbook and
        /// hand-written file lands apart from other tests.
        /// </summary>
        static string NewDir()
        {
            var d = HostRun.TempPath("mivenix-gcode-");
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Gives object ids highest minimum X first: on Doc's Block layer this puts the x 3000
        /// hatch before the x 0 hatch, which is the default pick order in Phase.
        /// </summary>
        static string[] Ids(RhinoDoc doc, string layer) => HostRun.OnLayer(doc, layer)
            .OrderByDescending(o => o.Geometry.GetBoundingBox(true).Min.X).Select(o => o.Id.ToString()).ToArray();

        /// <summary>
        /// Orders curves by start X, then start Z, so a section's z 0 curve comes before its z 20
        /// curve and Z sequences can be compared directly.
        /// </summary>
        static Curve[] Sorted(RhinoDoc doc, string layer) => HostRun.Curves(doc, layer)
            .OrderBy(c => c.PointAtStart.X).ThenBy(c => c.PointAtStart.Z).ToArray();

        // Job 14 on Doc: project "Test" with 2 phases from all four curves; returns what it printed.
        static string CreateProject(out RhinoDoc doc)
        {
            doc = HostRun.OpenDoc(Doc);
            return HostRun.Run("mivenixCreateProject", "2=Test", "4=2", "5", "a0", "b0", "a1", "b1", "");
        }

        // Job 14, then job 15 with the given blocks (default: x 3000 first, then x 0), printer at (2000,500) facing +Y.
        static RhinoDoc Phase(params string[] blocks)
        {
            CreateProject(out var doc);
            // Section numbers follow pick order, so the fallback gives Section_1 at x 3000 and
            // Section_2 at x 0.
            var picks = blocks.Length > 0 ? blocks : Ids(doc, P + "Block");
            // The empty reply ends block picking; the next two points are the printer origin and a
            // point straight along +Y from it, which sets the facing.
            HostRun.Run(new[] { "mivenixConfigurePhaseSetting", "1 activate 2" }.Concat(picks)
                .Concat(new[] { "", "2000,500", "2000,3000" }).ToArray());
            return doc;
        }

        /// <summary>
        /// Writes ten keys in a header row over one row of values, in a sheet named by sheet. The
        /// assertions are worked from these values, e.g. LayerHeight 20, F_speed 3000, Segment
        /// Length 100, Obstacle Height 1000.
        /// </summary>
        static string Profile(string dir, string sheet = "Profile")
        {
            var path = Path.Combine(dir, "profile.xlsx");
            string[] keys = { "Nozzle", "LayerHeight", "E Multiplier", "F_speed", "Intersection radius", "Flow Reduction",
                "Segment Length", "Obstacle Height", "Ftravel_speed", "Z_Hop" };
            double[] values = { 40, 20, 100, 3000, 10, 0.5, 100, 1000, 6000, 10 };
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add(sheet);
                // Key i goes in row 1, column i+1, with its value below it in row 2, so Nozzle
                // fills A1/A2 and Z_Hop fills J1/J2.
                for (int i = 0; i < keys.Length; i++) { ws.Cell(1, i + 1).Value = keys[i]; ws.Cell(2, i + 1).Value = values[i]; }
                wb.SaveAs(path);
            }
            return path;
        }

        // Job 16 into <dir>/run; answer is the reply to 続行しますか？ (Enter = Continue).
        static string Generate(out string printed, string answer = "", string sheet = "Profile")
        {
            var dir = NewDir();
            // Phase opens a new project document on each call, so every Generate starts from the
            // same two sections.
            Phase();
            printed = HostRun.Run("mivenixGenerateGCode", "1 activate 2", "2=" + Profile(dir, sheet), "5=" + dir, "8=run", "enter", answer);
            // The path is returned whether or not the job created the folder, so the cancel and
            // bad-profile cases can assert that it does not exist.
            return Path.Combine(dir, "run");
        }

        static string[] Lines(string run, string file) => File.ReadAllLines(Path.Combine(run, file));

        // An empty workbook with one sheet "Data", for job 17.
        static string DataBook(string dir)
        {
            // Only the sheet Data is added; the summary goes into a timestamped copy, and this
            // book is reopened later to check it stayed unchanged.
            var book = Path.Combine(dir, "book.xlsx");
            using (var wb = new XLWorkbook()) { wb.Worksheets.Add("Data"); wb.SaveAs(book); }
            return book;
        }

        [Fact]
        public void CreateProject_BuildsLayersCopiesCurvesAndHatchesTheLowestBlocks()
        {
            var printed = CreateProject(out var doc);

            Assert.Contains("プロジェクト名: Test が作成されました。", printed);
            foreach (var l in new[] { "Phase_1", "Phase_2", "AllCurves", "Block" })
                Assert.True(doc.Layers.FindByFullPath(P + l, -1) >= 0, l);
            // AllCurves gets this fixed colour with alpha 20.
            Assert.Equal(Color.FromArgb(20, 41, 0, 201), doc.Layers[doc.Layers.FindByFullPath(P + "AllCurves", -1)].Color);
            // Four copies go to AllCurves while the four picked originals stay on Default.
            Assert.Equal(4, HostRun.OnLayer(doc, P + "AllCurves").Length);
            Assert.Equal(4, HostRun.OnLayer(doc, "Default").Length);
            // Only the two z 0 curves get hatches. The bow-tie's hatch still starts at (0,200,0),
            // and the x 3000 square's ends at (4000,1200,0).
            var boxes = HostRun.OnLayer(doc, P + "Block").Select(o => Assert.IsType<Hatch>(o.Geometry).GetBoundingBox(true))
                .OrderBy(b => b.Min.X).ToArray();
            Assert.Equal(2, boxes.Length);
            Assert.Equal(new Point3d(0, 200, 0), boxes[0].Min);
            Assert.Equal(new Point3d(4000, 1200, 0), boxes[1].Max);
        }

        [Fact]
        public void CreateProject_RejectsABlankNameAndNumbersTheNextProject()
        {
            var doc = HostRun.OpenDoc(Doc);
            HostRun.Run("mivenixCreateProject", "2=Test", "5", "a0", "");
            // The leading enter leaves the name blank, which prints the invalid-input message. The
            // reply after it names the project Next, numbered 1 because 0_Test already exists.
            var printed = HostRun.Run("mivenixCreateProject", "enter", "2=Next", "5", "b0", "");

            Assert.Contains("無効な入力です。", printed);
            Assert.True(doc.Layers.FindByFullPath("_Project::1_Next::Phase_1", -1) >= 0);
            // Only b0 was picked, so there is a single hatch.
            Assert.Single(HostRun.OnLayer(doc, "_Project::1_Next::Block"));
        }

        [Fact]
        public void ConfigurePhaseSetting_MakesSectionsInPickOrderAndThePrinterLayer()
        {
            var doc = Phase();

            var s1 = Sorted(doc, P + "Phase_1::Section_1");
            var s2 = Sorted(doc, P + "Phase_1::Section_2");
            // Each section holds both heights of its block, z 0 then z 20, so sections follow
            // blocks across layers.
            Assert.Equal(new[] { 0.0, 20 }, s1.Select(c => c.PointAtStart.Z));
            Assert.All(s1, c => Assert.Equal(3000, c.PointAtStart.X));
            Assert.Equal(new[] { 0.0, 20 }, s2.Select(c => c.PointAtStart.Z));
            Assert.All(s2, c => Assert.Equal(0, c.PointAtStart.X));
            // All four curves went into sections, leaving AllCurves empty.
            Assert.Empty(HostRun.OnLayer(doc, P + "AllCurves"));

            var printer = HostRun.OnLayer(doc, P + "Phase_1::Printer");
            Curve Named(string n) => (Curve)printer.Single(o => o.Name == n).Geometry;
            // From origin (2000,500) facing +Y, yDist ends 1000 mm along +Y and xDist ends 1000 mm
            // along +X.
            Assert.True(Named("yDist").PointAtEnd.DistanceTo(new Point3d(2000, 1500, 0)) < 1e-9);
            Assert.True(Named("xDist").PointAtEnd.DistanceTo(new Point3d(3000, 500, 0)) < 1e-9);
            Assert.True(Named("limitZone").IsClosed);
            // The unnamed printer curves start 1100 and 4100 mm from the printer origin; rounding
            // to six places drops floating error before the exact comparison.
            var radii = printer.Where(o => string.IsNullOrEmpty(o.Name)).Select(o => ((Curve)o.Geometry).PointAtStart.DistanceTo(new Point3d(2000, 500, 0)))
                .OrderBy(r => r).ToArray();
            Assert.Equal(new[] { 1100.0, 4100 }, radii.Select(r => Math.Round(r, 6)));
        }

        [Fact]
        public void ConfigurePhaseSetting_LeavesCurvesOutsideThePickedBlocksInAllCurves()
        {
            var doc = HostRun.OpenDoc(Doc);
            HostRun.Run("mivenixCreateProject", "2=Test", "5", "a0", "b0", "a1", "b1", "");
            // Ids()[0] is only the x 3000 hatch, so no Section_2 layer is made and the x 0 block's
            // two curves stay in AllCurves.
            HostRun.Run("mivenixConfigurePhaseSetting", "1 activate 2", Ids(doc, P + "Block")[0], "", "2000,500", "2000,3000");

            Assert.Equal(2, Sorted(doc, P + "Phase_1::Section_1").Length);
            Assert.Equal(-1, doc.Layers.FindByFullPath(P + "Phase_1::Section_2", -1));
            Assert.All(Sorted(doc, P + "AllCurves"), c => Assert.Equal(0, c.PointAtStart.X));
            Assert.Equal(2, HostRun.OnLayer(doc, P + "AllCurves").Length);
        }

        [Fact]
        public void ConfigurePhaseSetting_TakesTheCurvesOfItsOwnSectionsAllCurves()
        {
            // 1_B's AllCurves layer was made before 0_A's; both hold a curve inside 0_A's block.
            var doc = HostRun.OpenDoc(@"{ ""layers"": [ ""_Project::0_A::Phase_1"", ""_Project::1_B::AllCurves"", ""_Project::0_A::AllCurves"" ],
 ""objects"": [ { ""name"": ""a"", ""layer"": ""_Project::0_A::AllCurves"", ""curve"": { ""points"": [[100,100],[900,100],[900,900]], ""closed"": true } },
 { ""name"": ""b"", ""layer"": ""_Project::1_B::AllCurves"", ""curve"": { ""points"": [[200,200],[800,200],[800,800]], ""closed"": true } },
 { ""name"": ""h"", ""layer"": ""_Project::0_A::Block"", ""hatch"": { ""boundary"": [[0,0],[1000,0],[1000,1000],[0,1000]] } } ] }");
            // Picking h must move only a, the curve on 0_A's own AllCurves. Curve b also lies
            // inside h's square but belongs to project 1_B, and must stay where it is; the two are
            // told apart by min X 100 and 200.
            HostRun.Run("mivenixConfigurePhaseSetting", "1 activate 2", "h", "", "500,500", "500,3000");

            Assert.Equal(100, Assert.Single(HostRun.OnLayer(doc, "_Project::0_A::Phase_1::Section_1")).Geometry.GetBoundingBox(true).Min.X);
            Assert.Equal(200, Assert.Single(HostRun.OnLayer(doc, "_Project::1_B::AllCurves")).Geometry.GetBoundingBox(true).Min.X);
        }

        [Fact]
        public void GenerateGCode_WritesOneFilePerCurveWithProfileEAndFAndDetours()
        {
            var run = Generate(out var printed);

            Assert.Contains("Complete", printed);
            // There is one folder per layer, named by layer number and z, and one file per section
            // within it. Section 1 is the x 3000 square and section 2 the x 0 block.
            Assert.Equal(new[] { "A_001_0/001_A_01.gcode", "A_001_0/001_A_02.gcode", "A_002_20/002_A_01.gcode", "A_002_20/002_A_02.gcode" },
                Directory.GetFiles(run, "*.gcode", SearchOption.AllDirectories).Select(f => f.Substring(run.Length + 1).Replace('\\', '/')).OrderBy(f => f));

            // Square at z 20 in the printer frame (origin 2000,500): lift over the obstacle, dip, print 40 × 100 mm, lift.
            // E = 100·40·20/(π·0.875²)·0.0044; F 2250 (0.75 × F_speed) until 5 s have passed, then 3000.
            var sq = Lines(run, "A_002_20/002_A_02.gcode");
            // The eleven lines are: three setup lines; the lift, dip and landing at (-2000,-300);
            // the start marker; the start point; and three 100 mm segments. At 2250 mm/min a
            // segment takes 2.67 s, so the second segment starts at 2.67 s and keeps 2250, and the
            // third starts at 5.33 s and gets 3000.
            Assert.Equal(new[] { "G90", "M83", "G92 E0", "G1 F6000 X-2000 Y-300 Z1050 E0", "G1 F6000 X-2000 Y-300 Z15 E0",
                "G1 F6000 X-2000 Y-300 Z20 E0", ";Start process_", "G1 F3000 X-2000 Y-300 Z20 E0", "G1 F2250 X-1900 Y-300 Z20 E146.3446",
                "G1 F2250 X-1800 Y-300 Z20 E146.3446", "G1 F3000 X-1700 Y-300 Z20 E146.3446" }, sq.Take(11));
            // The file has 50 lines: 7 before the start point, the start point, 40 segments of the
            // 4000 mm square, the end marker and the final lift. Skip(47) therefore yields the
            // last segment onward, closing back at (-2000,-300).
            Assert.Equal(new[] { "G1 F3000 X-2000 Y-300 Z20 E146.3446", ";End process_", "G1 F6000 X-2000 Y-300 Z1050 E0" }, sq.Skip(47));

            // The bow-tie prints with Flow Reduction within Intersection radius of its crossing; its 4828 mm end with
            // a 28 mm segment back at its start.
            var bow = Lines(run, "A_001_0/001_A_02.gcode");
            // In world coordinates this point is (494.9747,694.9747), about 7.1 mm from the
            // crossing at (500,700) and inside the 10 mm radius, so its E is half of 146.3446.
            Assert.Contains("G1 F3000 X-1505.0253 Y194.9747 Z0 E73.1723", bow);
            // The loop is 2 × 1414.214 + 2 × 1000 = 4828.427 mm, so the closing segment is 28.427
            // mm and gets 146.3446 × 0.28427 ≈ 41.6016.
            Assert.Equal("G1 F3000 X-2000 Y-300 Z0 E41.6016", bow[Array.IndexOf(bow, ";End process_") - 1]);

            // The travel from x 3000 to x 0 crosses the restricted zone: a 5-point arc at radius 1800 round the
            // +Y side, the same on both layers.
            var arc1 = Lines(run, "A_001_0/001_A_01.gcode").Skip(49).ToArray();
            Assert.Equal("G1 F6000 X1724.0873 Y-517.2262 Z1030 E0", arc1[0]);
            Assert.Equal("G1 F6000 X128.2003 Y1795.4117 Z1030 E0", arc1[2]);
            Assert.Equal("G1 F6000 X-1780.0854 Y-267.0128 Z1030 E0", arc1[4]);
            // The two layers' first files differ only in arc height, 1030 at z 0 and 1050 at z 20,
            // so the travel height sits 1030 above each layer.
            Assert.Equal(arc1.Select(l => l.Replace("Z1030", "Z1050")), Lines(run, "A_002_20/002_A_01.gcode").Skip(49));
        }

        [Fact]
        public void GenerateGCode_StopsOnCancelAndOnAProfileWithoutItsSheet()
        {
            // Cancel at the prompt writes nothing: the run folder is never created.
            var run = Generate(out var printed, "Cancel");
            Assert.Contains("キャンセルされました。処理を終了します。", printed);
            Assert.False(Directory.Exists(run));

            // A profile whose only sheet is Other fails to load before the prompt appears, and
            // again no folder is written.
            run = Generate(out printed, "", "Other");
            Assert.Contains("Error loading settings from xlsx: ", printed);
            Assert.DoesNotContain("続行しますか", printed);
            Assert.False(Directory.Exists(run));
        }

        [Fact]
        public void AnalyzeGCode_WritesLengthAndTimePerFileIntoATimeStampedCopy()
        {
            var run = Generate(out _);
            var dir = Path.GetDirectoryName(run);
            // The data book sits next to the run folder, in the folder Generate made.
            var book = DataBook(dir);

            HostRun.Run("mivenixAnalyzeGCode", "2=" + book, "5=" + run, "enter");

            // The summary is saved as a copy named after the book with a date_time stamp; exactly
            // one such copy must exist.
            var copy = Assert.Single(Directory.GetFiles(dir, "book_GCodeSummary_*.xlsx"));
            Assert.Matches(@"book_GCodeSummary_\d{8}_\d{6}\.xlsx$", copy);
            using (var wb = new XLWorkbook(copy))
            {
                var ws = wb.Worksheet("GCodeSummary");
                Assert.Equal("パス長さ (mm)", ws.Cell(1, 4).GetString());
                Assert.Equal(run, ws.Cell(3, 1).GetString());
                // Rows 2-5 are keyed by the pair in columns 2 and 3, layer and section. Four
                // distinct keys and an empty row 6 mean one row per G-code file, in any order.
                var rows = Enumerable.Range(2, 4).ToDictionary(r => (ws.Cell(r, 2).GetDouble(), ws.Cell(r, 3).GetDouble()), r => r);
                Assert.Equal(4, rows.Count);
                Assert.True(ws.Cell(6, 2).IsEmpty());
                int sq = rows[(2, 2)];
                // Column 4 is path length: the square's 40 segments of 100 mm.
                Assert.Equal(4000, ws.Cell(sq, 4).GetDouble(), 6);
                // travel 1035 + 5 + 1030 mm at F6000, 200 mm at F2250, 3800 mm at F3000 (minutes)
                Assert.Equal(2070 / 6000.0 + 200 / 2250.0 + 3800 / 3000.0, ws.Cell(sq, 5).GetDouble(), 9);
                // The x 3000 square on layer 1, section 1, also prints 4000 mm.
                Assert.Equal(4000, ws.Cell(rows[(1, 1)], 4).GetDouble(), 6);
            }
            using (var wb = new XLWorkbook(book)) Assert.False(wb.Worksheets.Contains("GCodeSummary"));
        }

        [Fact]
        public void PreviewGCode_AddsCloudsAndTravelLinesPerLayerAndReplacesThemOnRerun()
        {
            var run = Generate(out _);
            var doc = HostRun.NewDoc();
            // The preview runs twice on the same run folder, so the second call's objects must
            // replace the first call's.
            HostRun.Run("mivenixPreviewGCode", "2=" + run, "4");
            HostRun.Run("mivenixPreviewGCode", "2=" + run, "4");

            Assert.Equal(2, doc.Layers.Count(l => l.FullPath.StartsWith("_PreviewGcode::")));
            // Objects are named by layer and section; L_2, S_2 is the z 20 square at x 0.
            var objs = HostRun.OnLayer(doc, "_PreviewGcode::Layer_2").Where(o => o.Name == "L_2, S_2").ToArray();
            var cloud = Assert.IsType<PointCloud>(objs.Single(o => o.Geometry is PointCloud).Geometry);
            // There are 45 points, one per move line: 3 approach moves, the start point, 40
            // segments and the closing lift.
            Assert.Equal(45, cloud.Count);
            // The first four moves carry E0 and are white; the fifth, the first extruding segment,
            // is red.
            Assert.Equal(4, cloud.GetColors().Take(4).Count(c => c.ToArgb() == Color.White.ToArgb()));
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), cloud.GetColors()[4].ToArgb());
            var travel = (Curve)objs.Single(o => o.Geometry is Curve).Geometry;
            // The travel curve follows the approach from Z1050 down to the layer's z 20 and takes
            // its colour from the object, not the layer.
            Assert.Equal(new Point3d(-2000, -300, 1050), travel.PointAtStart);
            Assert.Equal(new Point3d(-2000, -300, 20), travel.PointAtEnd);
            Assert.Equal(ObjectColorSource.ColorFromObject, objs.Single(o => o.Geometry is Curve).Attributes.ColorSource);
            // Layer_1 holds 6 objects after the second run, showing the rerun did not double them.
            Assert.Equal(6, HostRun.OnLayer(doc, "_PreviewGcode::Layer_1").Length);
        }

        [Fact]
        public void PreviewGCode_MergesFoldersOfOneLayerAndColoursByExtrusion()
        {
            var dir = NewDir();
            // Two run folders, a and b, each hold a layer-1 file; both must merge into one Layer_1
            // cloud of four points.
            foreach (var (run, body) in new[] { ("a", "G1 F600 X0 Y0 Z0 E0\nG1 F600 X10 Y0 Z0 E1\nG1 F600 X20 Y0 Z0 E3"), ("b", "G1 F600 X5 Y5 E2") })
            {
                Directory.CreateDirectory(Path.Combine(dir, run, "A_001_0"));
                File.WriteAllText(Path.Combine(dir, run, "A_001_0", "001_A_01.gcode"), body + "\n");
            }
            var doc = HostRun.NewDoc();
            HostRun.Run("mivenixPreviewGCode", "2=" + dir, "4");

            var cloud = (PointCloud)HostRun.OnLayer(doc, "_PreviewGcode::Layer_1").Single().Geometry;
            var colours = cloud.GetPoints().Zip(cloud.GetColors(), (p, c) => (p.X, c.R, c.G, c.B)).OrderBy(t => t.X).ToArray();
            // E0 is white, and extruding points shade from blue at the lowest E (1) to red at the
            // highest (3), so E 2 falls halfway at (127,0,127).
            Assert.Equal(new[] { (0.0, 255, 255, 255), (5.0, 127, 0, 127), (10.0, 0, 0, 255), (20.0, 255, 0, 0) },
                colours.Select(t => (t.X, (int)t.R, (int)t.G, (int)t.B)));
        }

        [Fact]
        public void AnalyzeAndPreview_CarryFeedAndAxesOverLines_ReadRapidsAsTravel()
        {
            // A line with F only, a rapid move, a line with Z only, and E written before Z.
            var dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "A_001_0"));
            File.WriteAllText(Path.Combine(dir, "A_001_0", "001_A_01.gcode"),
                "G1 F600\nG1 X0 Y0 Z10 E0\nG0 X100 Y0\nG1 X200 Y0 E5\nG1 Z20\nG1 X200 Y100 E5\nG1 X0 Y100 E2 Z20\n");

            var doc = HostRun.NewDoc();
            HostRun.Run("mivenixPreviewGCode", "2=" + dir, "4");
            var cloud = (PointCloud)HostRun.OnLayer(doc, "_PreviewGcode::Layer_1").Single(o => o.Geometry is PointCloud).Geometry;
            // G1 F600 sets only the feed and G1 Z20 only moves Z, so neither adds a point, leaving
            // five. Axes carry over from earlier lines, and E written before Z in the last line
            // still parses.
            Assert.Equal(new[] { new Point3d(0, 0, 10), new Point3d(100, 0, 10), new Point3d(200, 0, 10), new Point3d(200, 100, 20), new Point3d(0, 100, 20) },
                cloud.GetPoints());
            // Only the E0 point and the G0 rapid are white: a rapid counts as travel.
            Assert.Equal(2, cloud.GetColors().Count(c => c.ToArgb() == Color.White.ToArgb()));

            // Printed 100 + 100 + 200 mm; 510 mm in all at F600.
            var book = DataBook(dir);
            HostRun.Run("mivenixAnalyzeGCode", "2=" + book, "5=" + dir, "enter");
            using (var wb = new XLWorkbook(Assert.Single(Directory.GetFiles(dir, "book_GCodeSummary_*.xlsx"))))
            {
                var ws = wb.Worksheet("GCodeSummary");
                Assert.Equal(400, ws.Cell(2, 4).GetDouble(), 9);
                // The 510 mm total is the 100 mm rapid + 100 + the 10 mm Z-only move + 100 + 200,
                // all at the F600 carried from the first line.
                Assert.Equal(510 / 600.0, ws.Cell(2, 5).GetDouble(), 9);
            }
        }

        [Fact]
        public void AnalyzeAndPreview_ReportAFolderWithoutGCode()
        {
            var dir = NewDir();
            HostRun.NewDoc();
            // An empty folder makes both commands report no files. Afterwards the data book is the
            // folder's only file, so no summary copy was written.
            Assert.Contains("No G-code files found.", HostRun.Run("mivenixPreviewGCode", "2=" + dir, "4"));
            var book = DataBook(dir);
            Assert.Contains("No G-code files found.", HostRun.Run("mivenixAnalyzeGCode", "2=" + book, "5=" + dir, "enter"));
            Assert.Single(Directory.GetFiles(dir));
        }
    }
}
