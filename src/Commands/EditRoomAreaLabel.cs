/*
 * Lets the user pick an annotation text whose rich text holds %<Area("guid","Meters")...>% field
 * formulas and edit it in one of two ways. RunCommand reads the GUIDs with AreaFuncRegex,
 * highlights the curve named by the first one, then asks whether to change the boundary curve or
 * the label options. The boundary path gets a closed curve from CreateClosedCurveWithOptions, adds
 * it, points every Area field at it, recentres the text on the curve's area centroid and deletes
 * the old curve. The options path fills RoomAreaOptionsDialog from ReadCurrentLabelMeta, deletes
 * the text and adds a new one built line by line with BuildUnitFormula.
 */
using MIVENIX.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MIVENIX.Utilities;

namespace MIVENIX.Commands
{
    /// <summary>
    /// [EditRoomAreaLabel] 面積データ編集を開く
    /// </summary>
    public sealed class EditRoomAreaLabel : Command
    {
        /// <summary>
        /// Layer paths separate parent and child layer names with "::"; the curve path is used for
        /// a new boundary only when no existing referenced curve was found, and the text path is
        /// where rebuilt labels are placed.
        /// </summary>
        private const string CurveLayerPath = "図面::平面図::通芯,補助線::面積基準線";
        private const string TextLayerPath = "図面::平面図::寸法,文字::文字";

        public override string EnglishName { get { return "mivenixEditRoomAreaLabel"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1) 文字を 1 本選ばせる
            ObjRef objref;
            // Only annotation text can be picked; a cancelled or failed pick returns the getter's
            // own result.
            var rc = RhinoGet.GetOneObject("編集する面積ラベルのテキストを選択", false, ObjectType.AnnotationText, out objref);
            if (rc != Result.Success || objref == null) return rc;

            var txtObj = objref.Object() as TextObject;
            if (txtObj == null)
            {
                RhinoApp.WriteLine("TextEntity を選択してください。");
                return Result.Cancel;
            }

            // 2) TextEntity と GUID 抽出
            var te = txtObj.TextGeometry;
            if (te == null)
            {
                RhinoApp.WriteLine("TextEntity を取得できません。");
                return Result.Cancel;
            }
            string rtf = te.RichText ?? string.Empty;
            // Matches come back in text order, so oldGuids[0] is the first Area field in the
            // label; an empty list only prints a message and the command goes on.
            var oldGuids = ExtractGuidsFromText(rtf);
            if (oldGuids.Count == 0)
            {
                RhinoApp.WriteLine("テキスト内に Area(...) 形式の参照が見つかりません。");
            }

            // 3) 曲線選択 / 新規作成は GetOption に任せる。
            // 生成図に使うリンク基のポリラインの GUID を取得
            var oldCurvesToDelete = new List<RhinoObject>();
            // Only the first referenced curve is looked up, highlighted and queued for deletion;
            // any later Area GUIDs in the same label are not.
            var oldCurveGuid = oldGuids.Count > 0 ? oldGuids[0] : Guid.Empty;
            var oldCurveObj = doc.Objects.FindId(oldCurveGuid);
            // Clearing the selection first leaves the old boundary as the only highlighted object
            // while the user chooses what to edit.
            doc.Objects.UnselectAll();
            if (oldCurveObj != null)
            {
                doc.Objects.Select(oldCurveObj.Id);
                oldCurvesToDelete.Add(oldCurveObj);
            }
            doc.Views.Redraw();

            var go = new GetOption();
            go.SetCommandPrompt("何を編集しますか？");
            int idxPick = go.AddOption("基準線");
            int idxSettings = go.AddOption("ラベルオプション");

            // Anything other than choosing one of the two options clears the highlight and cancels
            // without changing the document.
            if (go.Get() != GetResult.Option)
            {
                doc.Objects.UnselectAll();
                return Result.Cancel;
            }

            var picked = go.Option();

            if (picked.Index == idxPick) // 基準線
            {
                // 曲線選択
                var curve = CreateClosedCurveWithOptions(doc);

                if (curve == null)
                {
                    doc.Objects.UnselectAll();
                    RhinoApp.WriteLine("閉曲線が確定しませんでした。");
                    return Result.Cancel;
                }

                // ラベルが常に内部に来るように、中心点を算出しておく
                var amp = AreaMassProperties.Compute(curve);
                // AreaMassProperties.Compute can return null for a curve it cannot measure; the
                // label then goes to the world origin.
                var centroid = amp != null ? amp.Centroid : Point3d.Origin;

                // 面積基準線レイヤに新規曲線を追加
                LayerHelper.EnsureLayer(doc, CurveLayerPath);
                int curveLayerIndex = -1;
                // Reusing the old curve's layer keeps the new boundary wherever the old one was
                // kept; the curve layer path is the fallback only when no old curve was found.
                if (oldCurveObj != null)
                {
                    // 元の基準線と同じレイヤに入れる
                    curveLayerIndex = oldCurveObj.Attributes.LayerIndex;
                }
                else
                {
                    curveLayerIndex = LayerHelper.EnsureLayer(doc, CurveLayerPath);
                }
                var curveAttr = new ObjectAttributes { LayerIndex = curveLayerIndex };
                Guid newCurveGuid = doc.Objects.AddCurve(curve, curveAttr);
                // A failed add stops here, before the text is touched, so the label and the old
                // curve stay as they were.
                if (newCurveGuid == Guid.Empty)
                {
                    doc.Objects.UnselectAll();
                    RhinoApp.WriteLine("新しい曲線の追加に失敗しました。");
                    return Result.Failure;
                }

                // テキスト内 GUID を置換
                string replaced = ReplaceAllAreaGuid(rtf, newCurveGuid);

                // テキスト内の GUID を置換して、座標を中央に移動
                te.RichText = replaced;
                // The plane is rebuilt on world X and Y axes at the centroid, so any rotation the
                // label had is dropped; with middle/center justification the text's middle sits on
                // the centroid.
                te.Plane = new Plane(centroid, Plane.WorldXY.XAxis, Plane.WorldXY.YAxis);
                te.Justification = TextJustification.Middle | TextJustification.Center;

                // Replace writes the edited entity back under the same object id, so the label
                // keeps its identity and attributes.
                doc.Objects.Replace(txtObj.Id, te);

                // The old curve is removed only after the new curve was added and the text
                // rewritten; the list holds at most the one curve found earlier.
                foreach (var obj in oldCurvesToDelete)
                {
                    doc.Objects.Delete(obj.Id, true);
                }

                doc.Objects.UnselectAll();
                doc.Views.Redraw();
                RhinoApp.WriteLine("参照曲線を更新し、テキスト内の GUID を置換しました。");
            }
            else if (picked.Index == idxSettings)
            {
                // 現在の表記方法
                bool currentShowRoomName;
                string currentRoomName, currentMainUnit;
                List<string> currentSubUnits;
                bool currentVertical;
                Guid currentDimStyleId;

                // Recovers the current settings from the label's own text, so the dialog opens on
                // what the label already shows.
                ReadCurrentLabelMeta(doc, txtObj, te, out currentShowRoomName, out currentRoomName, out currentMainUnit, out currentSubUnits,
                    out currentVertical, out currentDimStyleId);

                // 初期値として現状値を流し込む
                var dlg = new RoomAreaOptionsDialog(doc);
                dlg.InitializeFrom(doc, currentShowRoomName, currentRoomName, currentMainUnit, currentSubUnits, currentVertical, currentDimStyleId);

                dlg.ShowSemiModal(doc, RhinoEtoApp.MainWindow);

                // The dialog's Result is read after it closes; false leaves the label untouched.
                if (!dlg.Result)
                {
                    doc.Objects.UnselectAll();
                    RhinoApp.WriteLine("キャンセルされました。");
                    return Result.Cancel;
                }
                // The plane is taken before the delete so the rebuilt label keeps the old position
                // and orientation.
                var plane = te.Plane;
                int layerIndex = LayerHelper.EnsureLayer(doc, TextLayerPath);

                // --- 差替え ---
                doc.Objects.Delete(txtObj.Id, true);

                // 新しい TextEntity を組み立てて Add
                // 行を組み立て
                var lines = new List<string>();
                // The room-name line goes first and only when enabled and non-empty;
                // ReadCurrentLabelMeta later reads any line without a field as the name.
                if (dlg.ShowRoomName && !string.IsNullOrEmpty(dlg.RoomName))
                {
                    lines.Add(dlg.RoomName);
                }
                // 主単位
                lines.Add(BuildUnitFormula(oldCurveGuid, dlg.MainUnit));

                // 副単位（括弧で包む）
                if (dlg.SubUnits != null && dlg.SubUnits.Count > 0)
                {
                    foreach (var unit in dlg.SubUnits)
                    {
                        // A sub unit equal to the main unit is skipped so that value is not shown
                        // twice; each sub line is wrapped as "(%<...>% unit)", and that "(%<"
                        // opening is how ReadCurrentLabelMeta tells sub units from the main one.
                        if (string.IsNullOrEmpty(unit) || unit == dlg.MainUnit) continue;
                        lines.Add("(" +BuildUnitFormula(oldCurveGuid, unit) + ")");
                    }
                }

                // プレーンテキストを作成
                string plain;
                // Example: name "LDK", main 畳, sub ㎡ gives three lines; vertical joins them with
                // line breaks, horizontal gives "LDK  %<...>% 畳  (%<...>% ㎡)", and that two-space
                // separator must match the split in ReadCurrentLabelMeta.
                if (dlg.LayoutDirection == RoomAreaOptionsDialog.Direction.Vertical)
                {
                    // 垂直表記: 各行を改行で連結
                    plain = string.Join(Environment.NewLine, lines.ToArray());
                }
                else
                {
                    // 横表記: 同一行にスペースで連結
                    plain = string.Join("  ", lines.ToArray());
                }

                // ディメンションスタイル決定
                var dimStyle = doc.DimStyles.FindId(dlg.SelectedDimStyleId) ?? doc.DimStyles.Current;

                // New TextEntity
                var newEntity = new TextEntity
                {
                    PlainText = plain,
                    Plane = plane,
                    DimensionStyleId = dimStyle.Id
                };
                newEntity.Justification = TextJustification.Middle | TextJustification.Center;
                // The label goes on the text layer path rather than the old text's layer, and is
                // named "RoomAreaLabel".
                var attr = new ObjectAttributes { LayerIndex = layerIndex, Name = "RoomAreaLabel" };
                Guid newId = doc.Objects.AddText(newEntity, attr);
                if (newId == Guid.Empty)
                {
                    RhinoApp.WriteLine("新しいテキストの作成に失敗しました。");
                }
                
                doc.Objects.UnselectAll();
                doc.Views.Redraw();
                RhinoApp.WriteLine("表記内容を更新しました。");
            }
            else
            {
                doc.Objects.UnselectAll();
                return Result.Cancel;
            }

            return Result.Success;
        }

        /// <summary>
        /// 正規表現: %<Area("GUID","Meters")...>% を検出（末尾の倍率・書式は tail として保持）
        /// </summary>
        private static readonly Regex AreaFuncRegex = new Regex(
            @"%<\s*Area\(""(?<guid>[^""]+)""\s*,\s*""Meters""\)(?<tail>[^>]*)>%",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// テキスト内の全 Area(...) の GUID を順に返す。
        /// </summary>
        private static List<Guid> ExtractGuidsFromText(string text)
        {
            var result = new List<Guid>();
            if (string.IsNullOrEmpty(text)) return result;

            // Only fields whose unit argument is "Meters" match, in any letter case; a captured
            // GUID that fails Guid.TryParse is skipped, so the list can be shorter than the match
            // count.
            foreach (Match m in AreaFuncRegex.Matches(text))
            {
                var g = m.Groups["guid"];
                if (g != null && Guid.TryParse(g.Value, out var id))
                    result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// テキスト内で見つかった **全ての** Area(...) の GUID を、newGuid に置き換える。
        /// 複数の Area(...) が同時に含まれている場合は、
        /// 双方に Area(基準線,...) という感じで、基準線 GUID に置き換わる。
        /// </summary>
        private static string ReplaceAllAreaGuid(string text, Guid newGuid)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Guid.ToString() gives the hyphenated form without braces, the same form the regex
            // captures.
            string gstr = newGuid.ToString();

            // Each match is rebuilt separately, so text outside the fields is left exactly as it
            // was.
            return AreaFuncRegex.Replace(text, match =>
            {
                var full = match.Value; // e.g. %<Area("GUID","Meters")*0.603792>%
                var g = match.Groups["guid"];
                if (g == null) return full;

                // guid 部分だけ差し替え（guid の相対範囲を使って丁寧に再構築）
                string prefix = full.Substring(0, g.Index - match.Index);
                // g.Index counts from the start of the whole text, so subtracting match.Index
                // gives the GUID's offset inside match.Value; e.g. a match at 10 with its GUID at
                // 18 and length 36 keeps full[0..8) as prefix and full from 44 on as suffix,
                // preserving the quote, unit, tail and ">%".
                string suffix = full.Substring(g.Index - match.Index + g.Length);
                return prefix + gstr + suffix;
            });
        }

        /// <summary>
        /// RTF を一時 WinForms の RichTextBox にセットして Text を取得（拡張メソッドを使わず堅牢に変換）。
        /// 取得失敗時は空文字を返す。
        /// </summary>
        private static string RtfToPlainText(string rtf)
        {
            if (string.IsNullOrEmpty(rtf)) return string.Empty;
            try
            {
                // The RichTextBox parses the RTF; any exception from it yields an empty string,
                // which ReadCurrentLabelMeta reads as a label with no lines, keeping every
                // default.
                using (var rtb = new System.Windows.Forms.RichTextBox())
                {
                    rtb.Rtf = rtf;
                    return rtb.Text ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 既存ラベルから RoomAreaOptionsDialog の初期値を抽出。
        /// </summary>
        private static void ReadCurrentLabelMeta(
            RhinoDoc doc, TextObject txtObj, TextEntity te,
            out bool showRoomName, out string roomName, out string mainUnit,
            out List<string> subUnits, out bool vertical, out Guid dimStyleId)
        {
            // Defaults used when the text gives nothing better: no room name, 畳 as main unit, no
            // sub units, vertical layout.
            showRoomName = false;
            roomName = "";
            mainUnit = "畳";
            subUnits = new List<string>();
            vertical = true;

            // 既存の DimStyle をそのまま使う（初期値=ラベルの現値）
            dimStyleId = te.DimensionStyleId != Guid.Empty ? te.DimensionStyleId : doc.DimStyles.Current.Id;

            // 表記方向
            string rtf = te.RichText ?? string.Empty;
            string plainText;

            // Text without rich content falls back to the entity's PlainText.
            if (string.IsNullOrEmpty(rtf))
            {
                plainText = te.PlainText ?? string.Empty;
            }
            else
            {
                plainText = RtfToPlainText(rtf);
            }

            // === 判定は改行の有無だけで ===
            vertical = (plainText.IndexOf('\n') >= 0) || (plainText.IndexOf('\r') >= 0);

            // 行ロジック（水平表記は 2 スペース区切りの 1 行なので、その区切りで分ける。空行は飛ばす）
            var lines = vertical
                ? plainText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                : plainText.Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries);

            // Each line is classed by substrings: "%<" marks a field line, "(%<" a sub-unit line,
            // and anything else the room name.
            var unitSymbols = new string[] { "㎡", "畳", "坪" };
            foreach (var line in lines)
            {
                // 主/副の判定：括弧付きなら副単位
                if (line.Contains(@"%<"))
                {
                    if (line.Contains(@"(%<"))
                    {
                        // 副単位
                        foreach (var u in unitSymbols)
                        {
                            // A sub-unit line containing several unit symbols adds each of them,
                            // in array order.
                            if (line.Contains(u)) subUnits.Add(u);
                        }
                    }
                    else
                    {
                        // 主単位
                        foreach (var u in unitSymbols)
                        {
                            // For the main unit the last matching symbol in array order wins; a
                            // field line with none of the symbols leaves mainUnit at 畳.
                            if (line.Contains(u)) mainUnit = u;
                        }
                    }
                }
                else
                {
                    // 部屋名
                    roomName = line;
                    showRoomName = true;
                }
            }
        }

        /// <summary>
        /// Builds one field line: the area in meters followed by a unit suffix; ㎡ uses the raw
        /// area, while 畳 and 坪 append a multiplier as the field tail, which ReplaceAllAreaGuid
        /// later preserves. Any unit other than ㎡ or 畳 gets the 坪 formula.
        /// </summary>
        private static string BuildUnitFormula(Guid guid, string unit)
        {
            string gs = guid != Guid.Empty ? guid.ToString() : "00000000-0000-0000-0000-000000000000";
            if (unit == "㎡")
                return $"%<Area(\"{gs}\",\"Meters\")>% ㎡";
            if (unit == "畳")
                return $"%<Area(\"{gs}\",\"Meters\")*0.603792>% 畳";
            return $"%<Area(\"{gs}\",\"Meters\")*0.3025>% 坪";

        }

        /// <summary>
        /// Returns null when no option is chosen or the chosen builder returns null, which
        /// RunCommand treats as cancellation.
        /// </summary>
        private static Curve CreateClosedCurveWithOptions(RhinoDoc doc)
        {
            // どの入力法で作るか（もしくは選択するか）を最初に決める
            var go = new GetOption();
            go.SetCommandPrompt("閉じた曲線の作成/選択方法を選んでください");
            // 短縮名でもOKだが、明示的にオプション名を指定して可読性を上げる
            int idxTwo = go.AddOption("2点"); // Corner ⇒ 2点
            int idxThree = go.AddOption("3点"); // Three ⇒ 3 点
            int idxPoly = go.AddOption("ポリライン"); // Polyline ⇒ ポリライン
            int idxPick = go.AddOption("選択"); // 既存曲線を選ぶ

            var res = go.Get();
            if (res != GetResult.Option)
                return null;

            var opt = go.Option();
            if (opt.Index == idxTwo)
            {
                // 2点の長方形（既存の "Corner" 相当の自作）
                return CreateRectByDiagonal(doc);
            }
            else if (opt.Index == idxThree)
            {
                // 3点の長方形（既存の "Three" 相当の自作）
                return CreateRectBy3Points(doc);
            }
            else if (opt.Index == idxPoly)
            {
                // 閉じたポリライン（点列を順にクリック）
                return CreateClosedPolyline(doc);
            }
            else if (opt.Index == idxPick)
            {
                // 既存の閉曲線を 1 本だけ選ぶ
                return PickExistingClosedCurve(doc);
            }

            return null;
        }

        // ====== 2点対角の長方形 ======
        private static Curve CreateRectByDiagonal(RhinoDoc doc)
        {
            var p1 = new Point3d();
            // Each point prompt that is not completed returns null, ending the whole boundary
            // edit.
            var rc = RhinoGet.GetPoint("第1対角点を指示", false, out p1);
            if (rc != Result.Success) return null;

            var gp = new GetPoint();
            gp.SetCommandPrompt("反対側の対角点を指示");
            // The preview draws an axis-aligned rectangle from p1 to the cursor; the second corner
            // takes p1's Z and the fourth the cursor's Z.
            gp.DynamicDraw += (s, e) =>
            {
                var p2 = e.CurrentPoint;
                var poly = new Polyline(new[]
                {
            p1,
            new Point3d(p2.X, p1.Y, p1.Z),
            p2,
            new Point3d(p1.X, p2.Y, p2.Z),
            p1
        });
                e.Display.DrawPatternedPolyline(poly, Color.Red, 255, 1, true);
            };

            if (gp.Get() != GetResult.Point) return null;
            var p3 = gp.Point();

            // 長方形（XY平面上）で返す。
            return new PolylineCurve(new Polyline(new[]
            {
        p1,
        new Point3d(p3.X, p1.Y, p1.Z),
        p3,
        new Point3d(p1.X, p3.Y, p3.Z),
        p1
    }));
        }

        // ====== 3点矩形 ======
        private static Curve CreateRectBy3Points(RhinoDoc doc)
        {
            // 1) 1点目
            Point3d p1;
            var rc = RhinoGet.GetPoint("1点目を指示", false, out p1);
            if (rc != Result.Success) return null;

            // 2) 2点目（辺1方向ドラッグ）
            var gp1 = new GetPoint();
            gp1.SetCommandPrompt("2点目（隣接の角）を指示");
            gp1.DynamicDraw += (s, e) =>
            {
                var current = e.CurrentPoint;
                var prev = new Polyline(new[] { p1, current });
                e.Display.DrawPatternedPolyline(prev, Color.Red, 255, 1, true);
            };
            if (gp1.Get() != GetResult.Point) return null;
            var p2 = gp1.Point();

            // 3) 3点目（辺2の方向性をスナップ補正）
            var gp2 = new GetPoint();
            gp2.SetCommandPrompt("3点目（高さ方向）を指示");
            gp2.DynamicDraw += (s, e) =>
            {
                var p3 = e.CurrentPoint;

                // 辺1 の方向に対して 3点目をスナップ補正
                // 直線 p1→p2 と 直線 p2→p3 が直角になるようにする
                var axis = p2 - p1;
                var offset = p3 - p2;

                Vector3d d;
                if (axis.SquareLength > RhinoMath.ZeroTolerance)
                {
                    double proj = offset * axis;
                    d = offset - (proj / axis.SquareLength) * axis;
                    // When the cursor lies on the first edge's line the perpendicular part is
                    // tiny, and the raw offset is used instead.
                    if (d.IsTiny())
                        d = offset;
                }
                else
                {
                    d = offset;
                }

                var corner4 = p1 + d;
                var corner3 = p2 + d;
                var poly = new Polyline(new[] { p1, p2, corner3, corner4, p1 });
                e.Display.DrawPatternedPolyline(poly, Color.Red, 255, 1, true);
            };

            if (gp2.Get() != GetResult.Point) return null;
            var p3Picked = gp2.Point();

            // 最終補正（DynamicDraw のプレビューと同じ計算）
            var edge = p2 - p1;
            var pickOffset = p3Picked - p2;

            Vector3d perp;
            if (edge.SquareLength > RhinoMath.ZeroTolerance)
            {
                double along = pickOffset * edge;
                perp = pickOffset - (along / edge.SquareLength) * edge;
                if (perp.IsTiny())
                    perp = pickOffset;
            }
            else
            {
                perp = pickOffset;
            }

            // 補正で最終的な P3, P4 を求める
            var finalP3 = p2 + perp;
            var finalP4 = p1 + perp;

            return new PolylineCurve(new Polyline(new[]
            {
            p1, p2, finalP3, finalP4, p1
            }));
        }

        // ====== ポリライン（クリックで頂点列） ======
        private static Curve CreateClosedPolyline(RhinoDoc doc)
        {
            // The list is captured by each round's DynamicDraw closure, so the preview always sees
            // every vertex added so far.
            var pts = new List<Point3d>();
            RhinoApp.WriteLine("頂点を順にクリック。Enterで終了。");
            while (true)
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt(pts.Count == 0 ? "1点目" : "次の点（Enterで確定）");
                gp.AcceptNothing(true); // Enter で終了

                gp.DynamicDraw += (s, e) =>
                {
                    // With one point the preview is just a segment to the cursor; from two points
                    // a closing segment back to pts[0] is added.
                    if (pts.Count > 0)
                    {
                        var poly = new List<Point3d>(pts.Count + 2);
                        poly.AddRange(pts);
                        poly.Add(e.CurrentPoint);           // 作成中の最後の点
                        if (pts.Count >= 2)
                            poly.Add(pts[0]);               // 視認性のため閉じ線も見せる

                        var pl = new Polyline(poly);
                        e.Display.DrawPatternedPolyline(pl, Color.Red, 255, 1, true);
                    }
                };

                var res = gp.Get();
                // Enter ends input normally; any other non-point result discards every vertex
                // collected.
                if (res == GetResult.Nothing)
                    break; // Enter で終了
                if (res != GetResult.Point)
                    return null; // キャンセル等
                pts.Add(gp.Point());
            }

            // Fewer than three vertices cannot enclose an area, so null is returned.
            if (pts.Count < 3)
                return null;

            // 最後に先頭に戻して閉じる
            pts.Add(pts[0]);
            return new PolylineCurve(new Polyline(pts));
        }

        // ====== 既存の閉曲線を 1 本選ばせる ======
        private static Curve PickExistingClosedCurve(RhinoDoc doc)
        {
            var go = new GetObject();
            go.SetCommandPrompt("閉曲線を1本選択");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            // Pre-selection is turned off so the old boundary that RunCommand left selected is not
            // taken automatically; the user must click a curve.
            go.EnablePreSelect(false, true); // 選択中の旧基準線を自動で拾わない
            go.Get();
            if (go.CommandResult() != Result.Success)
                return null;

            var objref = go.Object(0);
            var c = objref?.Curve();
            // Open curves are rejected with null, the same result as a cancelled pick.
            if (c == null || !c.IsClosed)
                return null;

            // A copy is returned, and RunCommand adds that copy to the document as a new curve
            // object.
            return c.DuplicateCurve();
        }
    }
}
