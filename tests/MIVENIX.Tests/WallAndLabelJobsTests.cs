/*
 * Tests the traditional-wall, room-area label, label edit and GUID replacement commands through
 * scripted HostRun input. Label tests build a document with LabelDoc, which has a 3000 by 4000
 * boundary with the fixed OldId, a 6000 by 3000 curve room2, and a text named RoomAreaLabel.
 * Expected label text is assembled from Field and VerticalLabel, so every check names the exact
 * boundary id the area fields must point to. Areas are measured with AreaMassProperties, and
 * positions are read from text planes and bounding boxes.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace MIVENIX.Tests
{
    /// <summary>Jobs 4 (CreateTraditionalWall), 6 (LabelRoomArea), 7 (EditRoomAreaLabel), 8 (ReplaceGuidsInTexts).</summary>
    public class WallAndLabelJobsTests : IDisposable
    {
        /// <summary>
        /// The text layer name itself contains a comma ("寸法,文字"), so the value is one layer path.
        /// </summary>
        const string Wall = "図面::平面図::壁", TextLayer = "図面::平面図::寸法,文字::文字", CurveLayer = "図面::平面図::通芯,補助線::面積基準線";
        /// <summary>
        /// The ids are fixed, so a test can find both curves and write label text that already
        /// refers to OldId.
        /// </summary>
        const string OldId = "0f8b3c52-6d7e-4d55-9b1e-2f4a1c9d7e10", OtherId = "3f2504e0-4f89-41d3-9a0c-0305e82c3301";

        public void Dispose() => HostRun.DeleteTemps();

        /// <summary>
        /// The curves measured here are closed planar loops, so Compute returns a result with an
        /// area.
        /// </summary>
        static double Area(Curve c) => AreaMassProperties.Compute(c).Area;
        /// <summary>
        /// Field("X", "*2") gives %&lt;Area("X","Meters")*2&gt;%; the tail goes inside the field
        /// before the closing &gt;%.
        /// </summary>
        static string Field(string id, string tail) => $"%<Area(\"{id}\",\"Meters\"){tail}>%";

        /// <summary>A 3000 x 4000 boundary with id OldId and a label made as job 6 makes it.</summary>
        static RhinoDoc LabelDoc(string labelText) => HostRun.OpenDoc(
            "{ \"dimStyles\": [\"Default\", \"Big\"], \"objects\": [" +
            $"{{ \"id\": \"{OldId}\", \"layer\": \"{CurveLayer}\", \"curve\": {{ \"points\": [[0,0],[3000,0],[3000,4000],[0,4000]], \"closed\": true }} }}," +
            $"{{ \"id\": \"{OtherId}\", \"name\": \"room2\", \"curve\": {{ \"points\": [[0,0],[6000,0],[6000,3000],[0,3000]], \"closed\": true }} }}," +
            $"{{ \"name\": \"RoomAreaLabel\", \"layer\": \"{TextLayer}\", \"text\": {{ \"text\": \"{labelText.Replace("\"", "\\\"").Replace("\n", "\\n")}\", \"origin\": [1500,2000], \"justification\": \"MiddleCenter\" }} }} ] }}");

        /// <summary>
        /// Three lines: the room name, the area times a factor with its unit, and the plain area in
        /// parentheses. They are joined with Environment.NewLine, which is also what the commands
        /// are expected to produce.
        /// </summary>
        static string VerticalLabel(string id) =>
            "洋室" + Environment.NewLine + Field(id, "*0.603792") + " 畳" + Environment.NewLine + "(" + Field(id, "") + " ㎡)";

        // ---------- 4 CreateTraditionalWall ----------

        [Fact]
        public void TraditionalWall_TwoRuns_UnionMinusColumnBands()
        {
            var doc = HostRun.NewDoc();
            // The first run goes 0,0 to 3000,0. Column=Custom 200 and Wall=2 change the second
            // run, from 1500,−1500 to 1500,1500. The final Enter ends the command.
            var output = HostRun.Run("mivenixCreateTraditionalWall 0,0 3000,0 _Enter Column=Custom 200 Wall=2 1500,-1500 1500,1500 _Enter _Enter");

            Assert.Contains("2 個の壁ラインを作成しました。", output);
            // Sorting by area puts the outer outline first and the column-band hole second.
            var c = HostRun.Curves(doc, Wall).OrderByDescending(Area).ToArray();
            Assert.Equal(2, c.Length);
            // walls 3025x130 (105 + 2x12.5) and 230x3030 (200 + 2x15, capped ends), overlap 230x130
            Assert.Equal(3025 * 130 + 230 * 3030 - 230 * 130, Area(c[0]), 3);
            // bands 3000x105 and 200x3000 (overlap 200x105) cut out as the hole
            Assert.Equal(3000 * 105 + 200 * 3000 - 200 * 105, Area(c[1]), 3);
            // The hole spans the full second run in Y, so the band is not capped past the picked
            // points.
            var bb = c[1].GetBoundingBox(true);
            Assert.Equal(-1500, bb.Min.Y, 6); Assert.Equal(1500, bb.Max.Y, 6);
        }

        [Fact]
        public void TraditionalWall_CapsUndoShortRunAndCancel()
        {
            var doc = HostRun.NewDoc();
            // Cancel in a later run drops the finished run as well.
            HostRun.Run("mivenixCreateTraditionalWall 0,0 3000,0 _Enter 5000,0 _Cancel");
            // The finished first run was dropped as well, so the wall layer stays empty.
            Assert.Empty(HostRun.OnLayer(doc, Wall));

            // No caps: two open-ended strips along the column band.
            HostRun.Run("mivenixCreateTraditionalWall CapStart CapEnd 0,0 3000,0 _Enter _Enter");
            // With both caps off, each side is an open strip 3000 long and 12.5 thick.
            var strips = HostRun.Curves(doc, Wall);
            Assert.Equal(2, strips.Length);
            Assert.All(strips, s => Assert.Equal(3000 * 12.5, Area(s), 3));
            // The layer is cleared, so the Single check below sees only the capped loop.
            foreach (var o in HostRun.OnLayer(doc, Wall)) doc.Objects.Delete(o, true);

            // Only the start capped: one C-shaped loop past x=0, open at x=3000. Undo on the first
            // point is refused, a later Undo drops a point, a one-point run is skipped.
            var output = HostRun.Run("mivenixCreateTraditionalWall CapEnd 7000,0 _Enter 0,0 Undo 3000,0 4000,0 Undo _Enter _Enter");
            // The run of one point, 7000,0, is skipped with this message and the command goes on.
            Assert.Contains("点が不足しています。", output);
            Assert.Contains("取り消せる点がありません。", output);
            var loop = HostRun.Curves(doc, Wall).Single();
            // 3012.5 × 130 − 3000 × 105 = 391625 − 315000 = 76625. Only the start cap adds the
            // extra 12.5.
            Assert.Equal(3012.5 * 130 - 3000 * 105, Area(loop), 3);
            var bb = loop.GetBoundingBox(true);
            Assert.Equal(-12.5, bb.Min.X, 6); Assert.Equal(3000, bb.Max.X, 6);
        }

        // ---------- 6 LabelRoomArea ----------

        [Fact]
        public void LabelRoomArea_TwoPoints_LabelAtCentroidWithAreaFields()
        {
            var doc = HostRun.NewDoc();
            // The first "17" is pressed with no room name and gives the error. "3=洋室" fills the
            // name, "9=true" ticks a checkbox, and the second "17" confirms.
            var output = HostRun.Run("mivenixLabelRoomArea 2点 0,0 3000,4000", "17", "3=洋室", "9=true", "17");

            Assert.Contains("[Error] 部屋名を入力してください。", output);
            Assert.Contains("面積表記を配置しました。", output);
            var curve = HostRun.OnLayer(doc, CurveLayer).Single();
            // 3000 × 4000 = 12e6 for the rectangle spanned by the two corners.
            Assert.Equal(12e6, Area((Curve)curve.Geometry), 3);
            var text = HostRun.OnLayer(doc, TextLayer).Single();
            var te = (TextEntity)text.Geometry;
            Assert.Equal("RoomAreaLabel", text.Attributes.Name);
            // The label's fields point at the id of the boundary the command created.
            Assert.Equal(VerticalLabel(curve.Id.ToString()), te.PlainText);
            // The text sits at the rectangle's centroid, 1500,2000.
            Assert.Equal(new Point3d(1500, 2000, 0), te.Plane.Origin);
            Assert.Equal(TextJustification.MiddleCenter, te.Justification);
        }

        [Fact]
        public void LabelRoomArea_ThreePointsHorizontalTsuboStyle_AndRefusals()
        {
            var doc = HostRun.OpenDoc("{ \"dimStyles\": [\"Default\", \"Big\"], \"objects\": [ { \"name\": \"open\", \"curve\": { \"points\": [[0,0],[1000,0]] } } ] }");
            // The third point is squared to the first edge: a 3000 x 2000 rectangle.
            HostRun.Run("mivenixLabelRoomArea 3点 0,0 3000,0 2500,2000", "3=洋室", "7=true", "14", "16=Big", "17");
            var curve = HostRun.OnLayer(doc, CurveLayer).Single();
            // 3000 × 2000 = 6e6 after the third point is squared to the first edge.
            Assert.Equal(6e6, Area((Curve)curve.Geometry), 3);
            var te = (TextEntity)HostRun.OnLayer(doc, TextLayer).Single().Geometry;
            // A single line with parts joined by two spaces, using a different factor and unit
            // from the vertical style.
            Assert.Equal("洋室  " + Field(curve.Id.ToString(), "*0.3025") + " 坪", te.PlainText);
            Assert.Equal(new Point3d(1500, 1000, 0), te.Plane.Origin);
            // "16=Big" chose the second dimension style.
            Assert.Equal(doc.DimStyles[1].Id, te.DimensionStyleId);

            // A two-point polyline and the open curve both fail to give a closed curve. The third
            // run gets a closed triangle, but "18" closes its dialog.
            var output = HostRun.Run("mivenixLabelRoomArea ポリライン 0,0 1000,0 _Enter", "mivenixLabelRoomArea 選択 open",
                "mivenixLabelRoomArea ポリライン 0,0 1000,0 0,1000 _Enter", "18");
            Assert.Equal(2, output.Split(new[] { "閉じた曲線を取得できませんでした。" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("キャンセルされました。", output);
            // Only the 6e6 boundary from the first command remains; no refused or cancelled run
            // left a curve.
            Assert.Single(HostRun.OnLayer(doc, CurveLayer));
        }

        // ---------- 7 EditRoomAreaLabel ----------

        [Fact]
        public void EditRoomAreaLabel_NewBoundary_ReplacesGuidsAndMovesText()
        {
            var doc = LabelDoc(VerticalLabel(OldId));
            // The new boundary spans 0,0 to 6000,3000: the old one is replaced and the label moves
            // with it.
            var output = HostRun.Run("mivenixEditRoomAreaLabel RoomAreaLabel 基準線 2点 0,0 6000,3000");

            Assert.Contains("参照曲線を更新し、テキスト内の GUID を置換しました。", output);
            // The old boundary with OldId is deleted, not kept beside the new one.
            Assert.Null(doc.Objects.FindId(new Guid(OldId)));
            var curve = HostRun.OnLayer(doc, CurveLayer).Single();
            Assert.Equal(18e6, Area((Curve)curve.Geometry), 3);
            var te = (TextEntity)HostRun.Named(doc, "RoomAreaLabel").Geometry;
            Assert.Equal(VerticalLabel(curve.Id.ToString()), te.PlainText);
            // New centroid: 3000,1500.
            Assert.Equal(new Point3d(3000, 1500, 0), te.Plane.Origin);
        }

        [Fact]
        public void EditRoomAreaLabel_PickedBoundaryIsTheOnePicked_NotTheSelectedOldOne()
        {
            var doc = LabelDoc(VerticalLabel(OldId));
            // Boundary mode "選択" (select) with room2 picked makes room2's curve the new reference.
            HostRun.Run("mivenixEditRoomAreaLabel RoomAreaLabel 基準線 選択 room2");

            var curve = HostRun.OnLayer(doc, CurveLayer).Single();
            // One curve on the boundary layer, with room2's 18e6 area, so the 12e6 boundary no
            // longer sits there.
            Assert.Equal(18e6, Area((Curve)curve.Geometry), 3);
            Assert.Equal(new Point3d(3000, 1500, 0), ((TextEntity)HostRun.Named(doc, "RoomAreaLabel").Geometry).Plane.Origin);
            // The picked room2 curve still exists under OtherId.
            Assert.NotNull(doc.Objects.FindId(new Guid(OtherId)));
        }

        [Fact]
        public void EditRoomAreaLabel_LabelOptions_ReadBackVerticalHorizontalAndTrailingBreak()
        {
            // Vertical: name, main and sub unit come back; main changed to 坪.
            var doc = LabelDoc(VerticalLabel(OldId));
            // The dialog shows the values read back from the label. "7=true" switches the main
            // unit, and "17" confirms.
            var output = HostRun.Run("mivenixEditRoomAreaLabel RoomAreaLabel ラベルオプション", "7=true", "17");
            Assert.Contains("[3] text: \"洋室\"", output);
            Assert.Contains("[9] check: [x] ㎡", output);
            Assert.Contains("表記内容を更新しました。", output);
            var label = HostRun.Named(doc, "RoomAreaLabel");
            // The edited label stays on the text layer.
            Assert.Equal(TextLayer, doc.Layers[label.Attributes.LayerIndex].FullPath);
            Assert.Equal("洋室" + Environment.NewLine + Field(OldId, "*0.3025") + " 坪" + Environment.NewLine + "(" + Field(OldId, "") + " ㎡)",
                ((TextEntity)label.Geometry).PlainText);

            // Horizontal (one line, parts joined by two spaces) and a label ending in a line break:
            // OK without changes keeps the room name and units.
            var horizontal = "洋室  " + Field(OldId, "*0.603792") + " 畳  (" + Field(OldId, "") + " ㎡)";
            // Each pair is an input label and the text expected after OK with no changes. The
            // trailing line break is dropped from the second.
            foreach (var (text, expected) in new[] { (horizontal, horizontal), (VerticalLabel(OldId) + "\n", VerticalLabel(OldId)) })
            {
                doc = LabelDoc(text);
                output = HostRun.Run("mivenixEditRoomAreaLabel RoomAreaLabel ラベルオプション", "17");
                // The horizontal form and the trailing break must both be parsed without error.
                Assert.DoesNotContain("[Error]", output);
                Assert.Equal(expected, ((TextEntity)HostRun.Named(doc, "RoomAreaLabel").Geometry).PlainText);
            }
        }

        // ---------- 8 ReplaceGuidsInTexts ----------

        [Fact]
        public void ReplaceGuidsInTexts_QuotedFirstInTextsAndDots()
        {
            // T1 holds two quoted GUIDs and one bare one, D1 a dot with a bare GUID, T2 no GUID,
            // and C is the source curve with OldId.
            var doc = HostRun.OpenDoc("{ \"objects\": [" +
                "{ \"name\": \"T1\", \"text\": { \"text\": \"ref \\\"11111111-2222-3333-4444-555555555555\\\" and \\\"AAAAAAAA-bbbb-cccc-dddd-eeeeeeeeeeee\\\" bare 99999999-2222-3333-4444-555555555555\" } }," +
                "{ \"name\": \"D1\", \"dot\": { \"text\": \"id 11111111-2222-3333-4444-555555555555\", \"point\": [0,0] } }," +
                "{ \"name\": \"T2\", \"text\": { \"text\": \"no guid\" } }," +
                $"{{ \"name\": \"C\", \"id\": \"{OldId}\", \"curve\": {{ \"points\": [[0,0],[1,0]] }} }} ] }}");
            // Targets T1, D1, C and T2 are picked. C is rejected as a target, then picked as the
            // source whose id is written in.
            var output = HostRun.Run("mivenixReplaceGuidsInTexts T1 D1 C T2 _Enter C");

            Assert.Contains("Not a valid object for this prompt: C", output);
            // Two texts are edited (T1, D1), three GUIDs replaced (two in T1, one in D1), and T2
            // is skipped.
            Assert.Contains("編集テキスト数: 2 / 置換GUID総数: 3 / スキップ: 1", output);
            // In T1 only the quoted GUIDs are replaced and the bare one stays. D1, which has no
            // quoted GUID, has its bare one replaced.
            Assert.Equal($"ref \"{OldId}\" and \"{OldId}\" bare 99999999-2222-3333-4444-555555555555", ((TextEntity)HostRun.Named(doc, "T1").Geometry).PlainText);
            Assert.Equal("id " + OldId, ((TextDot)HostRun.Named(doc, "D1").Geometry).Text);
            Assert.Equal("no guid", ((TextEntity)HostRun.Named(doc, "T2").Geometry).PlainText);

            // Escape at the source prompt changes nothing.
            output = HostRun.Run("mivenixReplaceGuidsInTexts D1 _Enter _Cancel");
            // Cancelling at the source prompt prints no summary and leaves D1 as it was.
            Assert.DoesNotContain("編集テキスト数", output);
            Assert.Equal("id " + OldId, ((TextDot)HostRun.Named(doc, "D1").Geometry).Text);
        }
    }
}
