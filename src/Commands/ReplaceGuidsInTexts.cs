/*
 * Lets the user pick text entities and text dots, then pick one more object whose Id becomes the
 * replacement GUID. In each picked text, every quoted GUID is replaced by the new GUID in quotes;
 * only when no quoted GUID is found are unquoted GUID patterns replaced instead. Each changed
 * object's geometry is edited in place and committed, all inside one undo record. Counts of
 * changed texts, total replacements and skipped objects are printed at the end.
 */
using System;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace MIVENIX.Commands
{
    public class ReplaceGuidsInTexts : Command
    {
        public override string EnglishName => "mivenixReplaceGuidsInTexts";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null) { RhinoApp.WriteLine("ドキュメントがありません。"); return Result.Failure; }

            // 1) 置換したいテキストを複数選択
            var getTexts = new GetObject();
            getTexts.SetCommandPrompt("GUID を置換するテキストを選択（複数可）");
            // The annotation filter alone also admits other annotation types; the custom filter
            // below narrows the pick to TextEntity and TextDot geometry.
            getTexts.GeometryFilter = ObjectType.Annotation | ObjectType.TextDot; // TextEntity / TextDot
            getTexts.SubObjectSelect = false;
            getTexts.EnablePreSelect(true, true);
            getTexts.EnablePostSelect(true);
            getTexts.SetCustomGeometryFilter((RhinoObject o, GeometryBase g, ComponentIndex c) =>
                g is TextEntity || g is TextDot);
            // At least one object is required, with no upper limit.
            getTexts.GetMultiple(1, 0);
            if (getTexts.CommandResult() != Result.Success) return getTexts.CommandResult();

            // 2) 置換先GUIDの取り出し方：オブジェクトを1つ選ぶ → そのGUIDを new に採用
            var getSource = new GetObject();
            getSource.SetCommandPrompt("置換先 GUID を取得するオブジェクトを1つ選択");
            getSource.GeometryFilter = Rhino.DocObjects.ObjectType.AnyObject;
            getSource.SubObjectSelect = false;
            // Pre-selection is off, so the source must be clicked even if objects are still
            // selected.
            getSource.EnablePreSelect(false, false);
            getSource.Get();
            if (getSource.CommandResult() != Result.Success) return getSource.CommandResult();
            var srcObj = getSource.Object(0)?.Object();
            if (srcObj == null) { RhinoApp.WriteLine("置換先オブジェクトを取得できませんでした。"); return Result.Failure; }
            // Guid.ToString() gives the hyphenated 8-4-4-4-12 hex form, so the inserted GUID
            // matches both patterns below and can be replaced again on a later run.
            string newGuid = srcObj.Id.ToString(); // 小文字ハイフン付き

            // 3) 正規表現（quotedを優先、次にプレーン）
            var quotedGuidRegex = new Regex(
                "\"(?<g>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\"",
                RegexOptions.Compiled);
            var plainGuidRegex = new Regex(
                "(?<g>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})",
                RegexOptions.Compiled);

            // 4) 置換適用（オブジェクトはそのまま：ジオメトリだけ更新してCommit）
            uint undo = doc.BeginUndoRecord("Replace GUIDs in texts (in-place)");
            int changedTexts = 0;
            int totalReplaced = 0;
            // Counts every selected object left unchanged: unreadable, empty, without a GUID,
            // failed update, failed commit, or an unsupported type.
            int skipped = 0;

            try
            {
                for (int oi = 0; oi < getTexts.ObjectCount; oi++)
                {
                    var rhObj = getTexts.Object(oi)?.Object(); if (rhObj == null) { skipped++; continue; }

                    if (rhObj is TextObject tObj)
                    {
                        var te = tObj.TextGeometry; if (te == null) { skipped++; continue; }

                        // 元テキスト（RichText優先）
                        string src = string.Empty;
                        // RichText is tried first, and any exception is swallowed so that
                        // PlainText can be tried as a fallback.
                        try { src = te.RichText; } catch { }
                        if (string.IsNullOrEmpty(src)) { try { src = te.PlainText; } catch { } }
                        if (string.IsNullOrEmpty(src)) { skipped++; continue; }

                        int replaced = 0;

                        // The evaluator closure counts each match. For example, with two quoted
                        // GUIDs and one bare GUID, replaced becomes 2, the plain pass is skipped,
                        // and the bare GUID stays.
                        string result = quotedGuidRegex.Replace(src, m => { replaced++; return "\"" + newGuid + "\""; });
                        // The bare pattern runs only when the quoted pass found nothing, so one
                        // text never gets both kinds of replacement.
                        if (replaced == 0)
                            result = plainGuidRegex.Replace(result, m => { replaced++; return newGuid; });

                        if (replaced == 0) { skipped++; continue; }

                        // te を直接更新（テキストオブジェクトは ModifyGeometry できないため）
                        bool updated = false;
                        // The geometry held in te is edited here and reaches the document only
                        // through CommitChanges below.
                        try { te.RichText = result; updated = true; } catch { }
                        if (!updated) { try { te.PlainText = result; updated = true; } catch { } }
                        if (!updated) { RhinoApp.WriteLine("テキスト更新に失敗しました。"); skipped++; continue; }

                        // Only a successful commit adds to the counters; the replacements of a
                        // failed commit are not counted.
                        if (tObj.CommitChanges())
                        {
                            changedTexts++; totalReplaced += replaced;
                        }
                        else skipped++;
                    }
                    else if (rhObj is TextDotObject dObj)
                    {
                        if (!(dObj.Geometry is TextDot td)) { skipped++; continue; }
                        string src = td.Text ?? string.Empty;
                        if (string.IsNullOrEmpty(src)) { skipped++; continue; }

                        int replaced = 0;
                        string result = quotedGuidRegex.Replace(src, m => { replaced++; return "\"" + newGuid + "\""; });
                        if (replaced == 0)
                            result = plainGuidRegex.Replace(result, m => { replaced++; return newGuid; });

                        if (replaced == 0) { skipped++; continue; }

                        // The dot's text is set on its geometry and then committed, as for text
                        // entities.
                        td.Text = result; // TextDot は td 自体を取得・編集OK
                        if (dObj.CommitChanges())
                        {
                            changedTexts++; totalReplaced += replaced;
                        }
                        else skipped++;
                    }
                    else skipped++;
                }

                RhinoApp.WriteLine($"編集テキスト数: {changedTexts} / 置換GUID総数: {totalReplaced} / スキップ: {skipped}");
                // Success is returned even when every object was skipped.
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("エラー: " + ex.Message);
                return Result.Failure;
            }
            finally
            {
                // Runs after success, after failure and after an exception, so the undo record is
                // never left open.
                doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }
        }
    }
}
