/*
 * Lets the user pick a template .3dm from an assets folder near the plugin, copy it to a place of
 * their choice, and open the copy. RunCommand drives the whole flow. BuildAssetsCandidates, with
 * SafeParent, supplies up to three folders to probe. EnumerateTemplate3dm lists matching files
 * under the first folder that exists, a picker dialog and a save dialog collect the choices, and
 * PathsEqual decides whether a copy is needed. Each failing or cancelled step returns at once with
 * Failure, Nothing or Cancel, and any unexpected exception is logged and reported as Failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using MIVENIX.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using RhinoApp = Rhino.RhinoApp;

namespace MIVENIX.Commands
{
    public class OpenTemplateFromAssets : Rhino.Commands.Command
    {
        public override string EnglishName => "mivenixOpenTemplateFromAssets";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // The assets folders are located relative to the directory of the loaded plugin
                // assembly; GetDirectoryName gives null or empty when that location has no
                // directory part.
                var asmPath = Assembly.GetExecutingAssembly().Location;
                var pluginDir = Path.GetDirectoryName(asmPath);
                if (string.IsNullOrEmpty(pluginDir))
                {
                    RhinoApp.WriteLine("[MIVENIX] プラグインの場所を取得できませんでした。");
                    return Result.Failure;
                }

                // 候補の assets フォルダ配置（plugin直下 / 親 / 祖父）
                var candidates = BuildAssetsCandidates(pluginDir);
                string? assetsRoot = null;
                // Candidates are probed in order, so an assets folder beside the assembly wins
                // over one in the parent or grandparent directory.
                foreach (var c in candidates)
                {
                    if (Directory.Exists(c)) { assetsRoot = c; break; }
                }

                if (string.IsNullOrEmpty(assetsRoot))
                {
                    Rhino.UI.Dialogs.ShowMessage("assets フォルダが見つかりませんでした。\nパッケージの配置を確認してください。", "MIVENIX", ShowMessageButton.OK, ShowMessageIcon.Error);
                    return Result.Failure;
                }

                // ファイル列挙（assets 配下から '*template*' を含む .3dm）
                var templates3dm = EnumerateTemplate3dm(assetsRoot).ToList();
                // An empty search is reported with an information box and Result.Nothing, unlike a
                // missing assets folder, which is an error.
                if (templates3dm.Count == 0)
                {
                    Rhino.UI.Dialogs.ShowMessage($"assets 内に 'template' を含む .3dm が見つかりませんでした。\n場所: {assetsRoot}", "MIVENIX", ShowMessageButton.OK, ShowMessageIcon.Information);
                    return Result.Nothing;
                }

                // 並び順を整える
                templates3dm.Sort(StringComparer.OrdinalIgnoreCase);

                // 名前/フルパス の配列をダイアログへ
                var displayItems = new List<Tuple<string, string>>(templates3dm.Count);
                // The list was sorted by full path, so files are ordered by subfolder first; each
                // entry pairs the file name shown to the user with the full path used afterwards.
                for (int i = 0; i < templates3dm.Count; i++)
                {
                    var full = templates3dm[i];
                    var name = Path.GetFileName(full); // 表示名はファイル名
                    displayItems.Add(Tuple.Create(name, full));
                }

                // ダイアログ表示（モーダル）
                var picker = new TemplatePickerDialog(displayItems, assetsRoot);

                bool shown;
                // ShowModal needs a running Eto application, so when none exists one is created
                // and attached to the host before the picker is shown.
                if (Eto.Forms.Application.Instance != null)
                {
                    shown = picker.ShowModal(RhinoEtoApp.MainWindow);
                }
                else
                {
                    var eto = new Eto.Forms.Application();
                    eto.Attach();
                    shown = picker.ShowModal(RhinoEtoApp.MainWindow);
                }
                // A dialog closed without confirming and an empty SelectedPath both count as
                // cancellation.
                if (!shown || string.IsNullOrEmpty(picker.SelectedPath))
                    return Result.Cancel;

                string selected = picker.SelectedPath;

                // 保存ダイアログで選んだ場所にコピーしてから開く
                var saveDlg = new Eto.Forms.SaveFileDialog
                {
                    Title = "テンプレートの保存先を選択",
                    FileName = Path.GetFileName(selected) // デフォルト名=assets内のファイル名
                };
                saveDlg.Filters.Add(new Eto.Forms.FileFilter("Rhino 3D Model (*.3dm)", "*.3dm"));

                // The save dialog only proposes a destination, defaulting to the template's file
                // name; any result other than OK, or an empty name, cancels the command.
                if (saveDlg.ShowDialog(RhinoEtoApp.MainWindow) != Eto.Forms.DialogResult.Ok || string.IsNullOrEmpty(saveDlg.FileName))
                    return Result.Cancel;

                string dest = saveDlg.FileName;

                // 保存先フォルダが未作成なら作る
                var destDir = Path.GetDirectoryName(dest);
                // An empty or null directory means the chosen path has no folder to create or copy
                // into.
                if (string.IsNullOrEmpty(destDir))
                {
                    Rhino.UI.Dialogs.ShowMessage("保存先のフォルダを特定できませんでした。", "MIVENIX", ShowMessageButton.OK, ShowMessageIcon.Error);
                    return Result.Failure;
                }
                if (!Directory.Exists(destDir))
                {
                    try { Directory.CreateDirectory(destDir); }
                    catch (Exception ex)
                    {
                        Rhino.UI.Dialogs.ShowMessage("保存先フォルダを作成できませんでした。\n" + ex.Message, "MIVENIX", ShowMessageButton.OK, ShowMessageIcon.Error);
                        return Result.Failure;
                    }
                }

                // 同期コピー（同一パスでなければ）
                if (!PathsEqual(selected, dest))
                {
                    // The copy is skipped when source and destination resolve to the same file, so
                    // picking the asset itself opens it in place; otherwise an existing
                    // destination file is overwritten.
                    try
                    {
                        File.Copy(selected, dest, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        Rhino.UI.Dialogs.ShowMessage("ファイルをコピーできませんでした。\n" + ex.Message, "MIVENIX", ShowMessageButton.OK, ShowMessageIcon.Error);
                        return Result.Failure;
                    }
                }

                // コピー後にそのパスを開く（アセットは開かない）
                if (RhinoDoc.Open(dest, out _) == null)
                {
                    // RhinoDoc.Open returned null, so the copied file could not be opened as a
                    // document.
                    Rhino.UI.Dialogs.ShowMessage("コピーしたファイルを開けませんでした。", "MIVENIX", ShowMessageButton.OK, ShowMessageIcon.Error);
                    return Result.Failure;
                }

                return Result.Success;
            }
            catch (Exception ex)
            {
                // Any other exception is written to the command line with the command name and the
                // full exception text.
                RhinoApp.WriteLine($"[{EnglishName}] 例外: {ex}");
                return Result.Failure;
            }
        }

        // ---------- ヘルパー群 ----------

        private static IList<string> BuildAssetsCandidates(string pluginDir)
        {
            // 1) plugin直下/assets
            // 2) 親/assets
            // 3) 祖父/assets
            var list = new List<string>();
            // Example: for a plugin directory /p/q/plugin the candidates are /p/q/plugin/assets,
            // /p/q/assets and /p/assets; near the filesystem root SafeParent yields null and the
            // later entries are left out.
            list.Add(Path.Combine(pluginDir, "assets"));
            var parent = SafeParent(pluginDir);
            if (!string.IsNullOrEmpty(parent)) list.Add(Path.Combine(parent, "assets"));
            var grandParent = SafeParent(parent);
            if (!string.IsNullOrEmpty(grandParent)) list.Add(Path.Combine(grandParent, "assets"));
            return list;
        }

        /// <summary>
        /// Returns the parent's full path, or null for null or empty input, for a path with no
        /// parent, or when Directory.GetParent throws, so BuildAssetsCandidates can chain calls
        /// without checks.
        /// </summary>
        private static string? SafeParent(string? path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                var di = Directory.GetParent(path);
                return di?.FullName;
            }
            catch { return null; }
        }

        /// <summary>
        /// Walks every subfolder of root lazily and yields only .3dm files whose file name contains
        /// "template" in any letter case, e.g. Base_Template.3dm but not template/part.3dm.
        /// </summary>
        private static IEnumerable<string> EnumerateTemplate3dm(string root)
        {
            var all = Directory.EnumerateFiles(root, "*.3dm", SearchOption.AllDirectories);
            foreach (var f in all)
            {
                // ファイル名に "template" を含む（大文字小文字無視）
                if (Path.GetFileName(f).IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0)
                    yield return f;
            }
        }

        /// <summary>
        /// Paths count as equal when their absolute forms match, ignoring letter case and trailing
        /// separators, e.g. "a/x.3dm" and "A/X.3dm"; empty input never matches, and if GetFullPath
        /// throws the raw strings are compared instead.
        /// </summary>
        private static bool PathsEqual(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                var fa = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var fb = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }


    }
}
