/*
 * Tests the utility-tab commands: the block user-text table, copying layers under other layers,
 * copying objects onto layers, the command launcher and column insertion. Each test builds its
 * document from JSON with HostRun.OpenDoc, or starts empty, then scripts picks and dialog edits.
 * Tokens such as "6 row 1 col 3=2000" address a dialog control by its bracketed index, with a row
 * and column. Some windows stay open between HostRun.Run calls, so later calls keep driving them
 * until "0 close". Results are read back from user strings, layer tables, geometry and printed
 * output, and temporary CSV files are deleted in Dispose.
 */
using System.IO;
using System.Linq;
using MIVENIX.Utilities;
using Xunit;

namespace MIVENIX.Tests
{
    /// <summary>Jobs 19-21 (utility tab), and rules of jobs 1 and 3.</summary>
    public class UtilityJobsTests : System.IDisposable
    {
        /// <summary>
        /// Two instances of one definition: b1 at the origin and b2 at 1000,0. Only b2 has a Note,
        /// and its value contains a comma to exercise CSV escaping.
        /// </summary>
        const string TwoBlocks = @"{ ""blocks"": [ { ""name"": ""3DPwall_Mid-I-N"", ""objects"": [ { ""curve"": { ""points"": [[0,0],[455,0]] } } ] } ],
  ""objects"": [
    { ""name"": ""b1"", ""block"": { ""name"": ""3DPwall_Mid-I-N"", ""point"": [0,0,0] }, ""userStrings"": { ""InnerWallHeight"": ""2400"", ""OuterWallHeight"": ""3000"" } },
    { ""name"": ""b2"", ""block"": { ""name"": ""3DPwall_Mid-I-N"", ""point"": [1000,0,0] }, ""userStrings"": { ""InnerWallHeight"": ""2400"", ""OuterWallHeight"": ""3000"", ""Note"": ""a,b"" } } ] }";

        public void Dispose() => HostRun.DeleteTemps();

        [Fact]
        public void ShowBlockUserText_EditsWriteBackAndExportCsv()
        {
            var doc = HostRun.OpenDoc(TwoBlocks);
            // The path is registered with HostRun, so DeleteTemps removes the CSV after the test.
            var csv = HostRun.TempPath("mivenix-ut-", ".csv");
            // Grid [6]: columns ID, ブロック名, InnerWallHeight, Note, OuterWallHeight; [4] write back, [5] CSV.
            var output = HostRun.Run("mivenixShowBlockUserText", "b1", "b2", "",
                "6 row 1 col 3=2000", "6 row 1 col 4=n1", "4", "5", csv, "0 close");

            // Keys appear in alphabetical order after ID and the block name, in both tests, and
            // one column is numbered per key across all picked blocks.
            Assert.Contains("ブロック名 | 3 InnerWallHeight* | 4 Note* | 5 OuterWallHeight*", output);
            var b1 = HostRun.Named(doc, "b1").Attributes;
            Assert.Equal("2000", b1.GetUserString("InnerWallHeight"));
            Assert.Equal("n1", b1.GetUserString("Note"));
            // Row 2 was not edited, so b2 keeps its original height after the write-back.
            Assert.Equal("2400", HostRun.Named(doc, "b2").Attributes.GetUserString("InnerWallHeight"));
            Assert.Contains("CSV出力が完了しました。", output);
            // IDs are written as two digits, 00 and 01. The comma inside "a,b" is escaped as
            // backslash-comma rather than quoted.
            Assert.Equal(new[] { "ID,BlockName,InnerWallHeight,Note,OuterWallHeight", "00,3DPwall_Mid-I-N,2000,n1,3000", "01,3DPwall_Mid-I-N,2400,a\\,b,3000" },
                File.ReadAllLines(csv));
            Assert.Contains("[closed] ブロックのユーザーテキスト一覧", output);
        }

        [Fact]
        public void ShowBlockUserText_WriteBackKeepsEditsMadeInRhino_ReloadShowsThem()
        {
            var doc = HostRun.OpenDoc(TwoBlocks);
            // No block picked: no window, nothing to close.
            Assert.DoesNotContain("[window", HostRun.Run("mivenixShowBlockUserText", ""));

            // The window stays open after this call, and the following Run calls send their tokens
            // to it.
            HostRun.Run("mivenixShowBlockUserText", "b1", "b2", "");
            // The user changes b2 in Rhino while the table still shows the old values.
            var b2 = HostRun.Named(doc, "b2");
            var attr = b2.Attributes.Duplicate();
            attr.SetUserString("InnerWallHeight", "2222");
            attr.SetUserString("Extra", "x");
            // The change goes through the document directly, behind the open table's back.
            doc.Objects.ModifyAttributes(b2, attr, true);

            // Only the edited cell of row 1 is written: row 2's stale 2400 must not overwrite 2222.
            var output = HostRun.Run("6 row 1 col 5=3100", "4");
            // Column 5 is OuterWallHeight in the five-column layout (ID, name, Inner, Note,
            // Outer).
            Assert.Equal("3100", HostRun.Named(doc, "b1").Attributes.GetUserString("OuterWallHeight"));
            Assert.Equal("2222", HostRun.Named(doc, "b2").Attributes.GetUserString("InnerWallHeight"));
            // The write-back reloads from Rhino: the new key becomes a column and row 2 shows 2222.
            Assert.Contains("3 Extra* |", output);
            // The display shows "a,b" unescaped, unlike the CSV, and the new Extra column sorts
            // before InnerWallHeight.
            Assert.Contains("2: 01 | 3DPwall_Mid-I-N | x | 2222 | a,b | 3000", output);

            // CSV dialog cancelled: no message.
            output = HostRun.Run("5", "", "3", "0 close");
            Assert.DoesNotContain("CSV出力が完了しました。", output);
        }

        [Fact]
        public void CopyLayersAsChild_CopiesSettingsUnderTarget()
        {
            // Layer A is red, locked and hidden, so the test can see whether those settings follow
            // the copy.
            var doc = HostRun.OpenDoc(@"{ ""layers"": [ { ""path"": ""A"", ""color"": ""#FF0000"", ""locked"": true, ""visible"": false }, ""B"", ""B::A"" ] }");
            // Tree rows: 1 A, 2 B, 3 B::A, 4 Default.
            var output = HostRun.Run("mivenixCopyLayersAsChild", "2 row 1 col 1=true", "3", "2 row 2 col 1=true", "3");

            // Row 1 (A) is ticked and confirmed as the source, then row 2 (B) as the target.
            Assert.Contains("レイヤーコピーが完了しました（1 件）。", output);
            // B::A already exists, so the copy under B gets the _Copy suffix.
            var copy = doc.Layers[doc.Layers.FindByFullPath("B::A_Copy", -1)];
            Assert.NotNull(copy);
            Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0).ToArgb(), copy.Color.ToArgb());
            Assert.True(copy.IsLocked);
            Assert.False(copy.IsVisible);
            // Settings are copied but objects are not; the new layer is empty.
            Assert.Empty(HostRun.OnLayer(doc, "B::A_Copy"));
        }

        [Fact]
        public void CopyLayersAsChild_EverySourceUnderEveryTarget_NamesCountUp()
        {
            var doc = HostRun.OpenDoc(@"{ ""layers"": [ ""A"", ""B"", ""B::A"", ""B::A_Copy"", ""C"" ] }");
            // Tree rows: 1 A, 2 B, 3 B::A, 4 B::A_Copy, 5 C, 6 Default. Sources A, C; targets B, C.
            var output = HostRun.Run("mivenixCopyLayersAsChild", "2 row 1 col 1=true", "2 row 5 col 1=true", "3",
                "2 row 2 col 1=true", "2 row 5 col 1=true", "3");

            // Two sources times two targets gives four copies.
            Assert.Contains("レイヤーコピーが完了しました（4 件）。", output);
            // Under B, A_Copy is taken, so the count goes on to A_Copy2, while C needs no suffix.
            // Under C, both A and C itself are copied, giving C::C.
            foreach (var path in new[] { "B::A_Copy2", "B::C", "C::A", "C::C" })
                Assert.True(doc.Layers.FindByFullPath(path, -1) >= 0, path);
        }

        [Fact]
        public void LayerDialogs_CancelOrNothingTicked_ChangeNothing()
        {
            var doc = HostRun.OpenDoc(@"{ ""layers"": [ ""L1"" ], ""objects"": [ { ""name"": ""c"", ""curve"": { ""points"": [[0,0],[1,0]] } } ] }");
            int layers = doc.Layers.Count;

            // Escape in the source tree leaves no source.
            Assert.Contains("コピー元レイヤーが選択されていません。", HostRun.Run("mivenixCopyLayersAsChild", "esc"));
            // A source is ticked and confirmed, but the target tree is confirmed with nothing
            // ticked.
            Assert.Contains("コピー先レイヤーが選択されていません。", HostRun.Run("mivenixCopyLayersAsChild", "2 row 1 col 1=true", "3", "3"));
            Assert.Contains("オブジェクトが選択されませんでした。", HostRun.Run("mivenixCopyObjectsToLayers", ""));
            // c is picked and the pick ended, then the layer dialog is closed through "3" without
            // a tick.
            Assert.Contains("レイヤー選択がキャンセルされました。", HostRun.Run("mivenixCopyObjectsToLayers", "c", "", "3"));

            // Neither the layer count nor the single curve changed through any of the four
            // refusals.
            Assert.Equal(layers, doc.Layers.Count);
            Assert.Single(doc.Objects);
        }

        [Fact]
        public void CopyObjectsToLayers_CopiesEachObjectOntoEachLayer()
        {
            // c1 is 100 long, and c2 is 100 + 100 = 200 long, so the sorted lengths per layer are
            // 100 and 200.
            var doc = HostRun.OpenDoc(@"{ ""layers"": [ ""L1"", ""L2"" ], ""objects"": [
  { ""name"": ""c1"", ""curve"": { ""points"": [[0,0],[100,0]] } },
  { ""name"": ""c2"", ""curve"": { ""points"": [[0,50],[100,50],[100,150]] } } ] }");
            // Tree rows: 1 L1, 2 L2, 3 Default.
            var output = HostRun.Run("mivenixCopyObjectsToLayers", "c1", "c2", "", "2 row 1 col 1=true", "2 row 2 col 1=true", "3");

            // Two objects times two layers gives four copies.
            Assert.Contains("4個のコピーを作成しました。", output);
            // The originals stay on Default; copying does not move them.
            Assert.Equal(2, HostRun.OnLayer(doc, "Default").Length);
            foreach (var layer in new[] { "L1", "L2" })
            {
                var lengths = HostRun.OnLayer(doc, layer).Select(o => ((Rhino.Geometry.Curve)o.Geometry).GetLength()).OrderBy(l => l);
                Assert.Equal(new[] { 100.0, 200.0 }, lengths);
            }
        }

        [Fact]
        public void Launcher_EveryCardRunsARegisteredCommand()
        {
            HostRun.NewDoc();
            // The launcher window stays open for the loop below, which answers it card by card.
            HostRun.Run("mivenixCommandLauncher");
            var tabs = CommandCatalog.GetTabs();
            for (int t = 0; t < tabs.Count; t++)
                for (int c = 0; c < tabs[t].Commands.Count; c++)
                {
                    // Each card runs alone; the end of input answers its command with Escape.
                    var output = HostRun.Run($"1={t + 1}", $"{c + 2}");
                    var entry = tabs[t].Commands[c];
                    Assert.Contains("▶ コマンド実行: " + entry.DisplayNameJa, output);
                    // Matching both the Japanese display name and Rhino's "Command:" echo of the
                    // English name proves the card maps to its own command, and the next assert
                    // proves that command is registered.
                    Assert.Contains("Command: " + entry.EnglishName, output);
                    Assert.DoesNotContain("Unknown command", output);
                }
            HostRun.Run("0 close");
        }

        [Fact]
        public void InsertColumn_CustomSizeRotationAndUndoOfTheLastColumn()
        {
            var doc = HostRun.NewDoc();
            // 200x50 at 0; 90° column at 1000 undone; at 2000 Enter reuses 90°.
            var output = HostRun.Run("mivenixInsertColumn", "Undo", "Size=Custom", "Width=200", "Height", "50", "0,0",
                "RotateMode=On", "1000,0", "90", "Undo", "2000,0", "", "");

            Assert.Contains("取り消す配置がありません。", output);
            var boxes = HostRun.OnLayer(doc, "図面::平面図::柱").Select(o => o.Geometry.GetBoundingBox(true)).ToArray();
            Assert.Equal(2, boxes.Length);
            // 200 × 50 centred on the origin gives X −100..100 and Y −25..25.
            Assert.Equal(new[] { -100.0, -25, 100, 25 }, new[] { boxes[0].Min.X, boxes[0].Min.Y, boxes[0].Max.X, boxes[0].Max.Y }, new Tol());
            // Turned 90°, the same section becomes 50 wide and 200 tall around 2000,0, giving
            // 1975..2025 and −100..100.
            Assert.Equal(new[] { 1975.0, -100, 2025, 100 }, new[] { boxes[1].Min.X, boxes[1].Min.Y, boxes[1].Max.X, boxes[1].Max.Y }, new Tol());
            var diagonals = HostRun.OnLayer(doc, "図面::平面図::ハッチ");
            // Four diagonals for two columns. The check below finds none centred near x = 1000, so
            // undoing the column also removed its hatch.
            Assert.Equal(4, diagonals.Length);
            Assert.DoesNotContain(diagonals, o => System.Math.Abs(o.Geometry.GetBoundingBox(true).Center.X - 1000) < 1);
        }

        /// <summary>
        /// Compares doubles within 1e-6 for Assert.Equal on sequences. GetHashCode returns a
        /// constant, so two values the tolerance treats as equal never get different hashes.
        /// </summary>
        sealed class Tol : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => System.Math.Abs(a - b) < 1e-6;
            public int GetHashCode(double d) => 0;
        }
    }
}
