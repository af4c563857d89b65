/*
 * Reads G-code files from a chosen folder tree, turns their moves into point lists per file, and
 * writes a table of path length and time per file into a copy of an Excel workbook. RunCommand
 * drives the whole path. The settings dialog supplies a profile workbook and a G-code root folder.
 * GetGCodeFiles then groups .gcode files by a layer number taken from each subfolder's name, and
 * ParseGCodeFiles walks every line of every file. WriteSummaryToExcel sums the distances and
 * writes one row per file. Cancelling the dialog or finding no files ends the command before any
 * workbook is copied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Eto.Drawing;
using Eto.Forms;
using MIVENIX.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace MIVENIX.Commands
{
    public class AnalyzeGCode : Rhino.Commands.Command
    {
        public AnalyzeGCode()
        {
            // Each construction overwrites Instance with the newest object.
            Instance = this;
        }

        public static AnalyzeGCode Instance
        {
            get; private set;
        }

        /// <summary>
        /// This is the name typed at the Rhino command line to run the command.
        /// </summary>
        public override string EnglishName => "mivenixAnalyzeGCode";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Both paths come back null when the dialog is cancelled, so the check below ends the
            // command with Cancel.
            var paths = GetFolderPathsEto(doc);
            var profilePath = paths.profilePath;
            var rootFolder = paths.gcodePath;

            if (string.IsNullOrEmpty(profilePath) || string.IsNullOrEmpty(rootFolder))
            {
                return Result.Cancel;
            }

            // Every subfolder adds a key even when it holds no .gcode files, so the dictionary is
            // rarely empty; the test below checks the lists instead.
            var filesByLayer = GetGCodeFiles(rootFolder);
            if (filesByLayer.Values.All(files => files.Count == 0))
            {
                RhinoApp.WriteLine("No G-code files found.");
                return Result.Cancel;
            }

            var pointData = ParseGCodeFiles(filesByLayer);

            WriteSummaryToExcel(profilePath, pointData, rootFolder);
            return Result.Success;
        }
        private (string profilePath, string gcodePath) GetFolderPathsEto(RhinoDoc doc)
        {
            var dialog = new ExportSettingsDialog(includeNewFolderName: false);
            var owner = RhinoEtoApp.MainWindow;
            dialog.ShowSemiModal(doc, owner);

            if (!dialog.Result)
            {
                RhinoApp.WriteLine("キャンセルされました");
                return (null, null);
            }

            return (dialog.ProfileFilePath, dialog.GcodeFolderPath);
        }
        private Dictionary<int, List<string>> GetGCodeFiles(string rootFolder)
        {
            // Only subfolders, at any depth, are listed, so .gcode files lying directly in
            // rootFolder are not collected.
            var allDirectories = Directory.GetDirectories(rootFolder, "*", SearchOption.AllDirectories);
            var dict = new Dictionary<int, List<string>>();

            // The first pass creates one list per layer number, so the second pass can AddRange
            // without checks. Folders sharing a number share a list, so "a_3_x" and "b_3_y" both
            // feed layer 3. Folders with no _digits_ part go to layer 0.
            foreach (var dir in allDirectories)
            {
                var folderName = Path.GetFileName(dir);
                var layer = ExtractLayer(folderName);
                if (!dict.ContainsKey(layer))
                {
                    dict[layer] = new List<string>();
                }
            }

            foreach (var dir in allDirectories)
            {
                var folderName = Path.GetFileName(dir);
                var layer = ExtractLayer(folderName);
                // Each folder contributes only its own files; deeper files are added when the loop
                // reaches their own folder.
                var gcodeFiles = Directory.GetFiles(dir, "*.gcode", SearchOption.TopDirectoryOnly).ToList();

                dict[layer].AddRange(gcodeFiles);
            }

            return dict;
        }

        /// <summary>
        /// Returns one list per file of (position, the E value written on that line or 0, feed
        /// rate), in file order, for every G0/G1 move that names X, Y or Z.
        /// </summary>
        private Dictionary<(int layer, int section, string filePath), List<(Point3d point, double e, double f)>> ParseGCodeFiles(Dictionary<int, List<string>> fileDictionary)
        {
            // The key includes the file's path, so each file keeps its own entry even when layer,
            // section and name repeat.
            var extrusionPointData = new Dictionary<(int layer, int section, string filePath), List<(Point3d, double, double)>>();

            foreach (var kvp in fileDictionary)
            {
                int layer = kvp.Key;
                List<string> filePaths = kvp.Value;

                foreach (var filePath in filePaths)
                {
                    string fname = Path.GetFileNameWithoutExtension(filePath);

                    // The section is the digit run after the last underscore of the file name,
                    // e.g. "wall_12.gcode" gives 12.
                    int section = ExtractSection(fname);

                    if (!extrusionPointData.ContainsKey((layer, section, filePath)))
                    {
                        extrusionPointData[(layer, section, filePath)] = new List<(Point3d, double, double)>();
                    }

                    // This state is reset for every file: the mode flag, the running E value, the
                    // last seen feed rate and the last position.
                    bool absoluteE = true;
                    double currentE = 0;
                    double? lastF = null;
                    Point3d lastPt = Point3d.Origin;

                    foreach (var line in File.ReadLines(filePath))
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        // Text after the first ';' is a G-code comment and is dropped before any
                        // matching.
                        string code = line.Split(';')[0]; 
                        if (string.IsNullOrWhiteSpace(code))
                            continue;

                        // M82 and M83 switch E between absolute and relative mode; each line is
                        // tested for both, and the later test wins if both appear.
                        if (Regex.IsMatch(code, @"\bM82\b", RegexOptions.IgnoreCase))
                        {
                            absoluteE = true;
                        }
                        if (Regex.IsMatch(code, @"\bM83\b", RegexOptions.IgnoreCase))
                        {
                            absoluteE = false;
                        }

                        // G92 with an E word resets the running E total to that value; G92 without
                        // E leaves it unchanged.
                        if (Regex.IsMatch(code, @"\bG92\b", RegexOptions.IgnoreCase))
                        {
                            // The number pattern accepts forms such as "5", "-.5" and "1.2e3",
                            // parsed with the invariant culture so '.' is always the decimal mark.
                            var eMatch = Regex.Match(code,
                                @"\bE\s*([-+]?\d*\.?\d+(?:[eE][-+]?\d+)?)",
                                RegexOptions.IgnoreCase);
                            if (eMatch.Success)
                                currentE = double.Parse(eMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                        }

                        // The pattern matches G0, G00, G1 and G01 but not G10.
                        if (Regex.IsMatch(code, @"\bG0?[01]\b", RegexOptions.IgnoreCase))
                        {
                            // The letter G is also captured, so the command word itself is parsed;
                            // the switch below ignores it.
                            var coordMatches = Regex.Matches(code,
                                @"([FGXYZE])\s*([-+]?\d*\.?\d+(?:[eE][-+]?\d+)?)",
                                RegexOptions.IgnoreCase);
                            double? x = null, y = null, z = null, f = null, e = null;

                            // If a letter appears twice on one line, the later value overwrites
                            // the earlier one.
                            foreach (Match match in coordMatches)
                            {
                                var axis = match.Groups[1].Value.ToUpperInvariant();
                                var valueStr = match.Groups[2].Value;
                                double value = double.Parse(valueStr, System.Globalization.CultureInfo.InvariantCulture);

                                switch (axis)
                                {
                                    case "X": x = value; break;
                                    case "Y": y = value; break;
                                    case "Z": z = value; break;
                                    case "F": f = value; break;
                                    case "E": e = value; break;
                                }
                            }

                            // The feed rate is remembered even on a line with no coordinates, such
                            // as "G1 F1200".
                            if (f.HasValue)
                            {
                                lastF = f.Value;
                            }
                            // Only moves with at least one coordinate are recorded. Missing axes
                            // keep the previous position, so 'G1 X10 E0.5' after (0, 5, 2)
                            // records (10, 5, 2).
                            if (x.HasValue || y.HasValue || z.HasValue)
                            {
                                // F is carried forward, also from a line that sets only F: a move
                                // without F uses the last F seen in this file, or 0 if none has
                                // appeared yet.
                                double thisF = f ?? lastF ?? 0;

                                // The stored E is the raw number from this line, not the running
                                // total, so in absolute mode a travel move carrying E keeps its
                                // value.
                                var eVal = e.HasValue ? e.Value : 0.0;

                                // lastPt starts at the origin for each file, so a first move "G1
                                // Z0.3" records (0, 0, 0.3).
                                var pt = new Point3d(x ?? lastPt.X, y ?? lastPt.Y, z ?? lastPt.Z);
                                lastPt = pt;

                                extrusionPointData[(layer, section, filePath)].Add((pt, eVal, thisF));

                                // In absolute mode E replaces the running total, and in relative
                                // mode it is added: E2 then E3 gives 3 absolute or 5 relative.
                                if (e.HasValue)
                                {
                                    if (absoluteE)
                                        currentE = e.Value;
                                    else
                                        currentE += e.Value;
                                }
                            }
                        }
                    }
                }
            }

            return extrusionPointData;
        }

        /// <summary>
        /// Takes the first digit run enclosed by underscores: "print_12_top" gives 12, while
        /// "print12" or "print_12" gives 0.
        /// </summary>
        private int ExtractLayer(string folderName)
        {
            var match = Regex.Match(folderName, @"_(\d+)_");
            if (!match.Success)
                return 0;
            return int.Parse(match.Groups[1].Value);
        }

        private int ExtractSection(string fileName)
        {
            // The greedy ".*" makes the match use the last underscore before trailing digits:
            // "wall_2_15" gives 15, and "wall_15a" gives 0.
            var match = Regex.Match(fileName, @".*_(\d+)$");
            if (!match.Success)
                return 0;
            return int.Parse(match.Groups[1].Value);
        }

        /// <summary>
        /// Sums length and time per file and writes one row each into a timestamped copy of the
        /// profile workbook, then leaves Excel open and visible on the result.
        /// </summary>
        private void WriteSummaryToExcel(
            string templatePath,
            Dictionary<(int layer, int section, string filePath), List<(Point3d, double, double)>> pointData,
            string gcodeFolderPath
            )
        {
            var dir = Path.GetDirectoryName(templatePath);
            var baseName = Path.GetFileNameWithoutExtension(templatePath);
            var ext = Path.GetExtension(templatePath);
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // The copy keeps the template's folder and extension. Its name is the base name plus
            // "_GCodeSummary_" plus a yyyyMMdd_HHmmss stamp; with overwrite false, Copy throws if
            // that name already exists.
            var summaryPath = Path.Combine(dir, baseName + "_GCodeSummary_" + timestamp + ext);

            File.Copy(templatePath, summaryPath, overwrite: false);

            // Excel runs hidden with alerts off so that no prompt blocks the automated writes.
            var excelApp = new Microsoft.Office.Interop.Excel.Application();
            excelApp.Visible = false;
            excelApp.DisplayAlerts = false;
            var workbooks = excelApp.Workbooks;
            var workbook = workbooks.Open(summaryPath, ReadOnly: false);
            var sheets = workbook.Sheets;
            Microsoft.Office.Interop.Excel.Worksheet worksheet;
            try
            {
                // The Sheets indexer throws when no sheet has that name, and the catch then adds a
                // new sheet under it.
                worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Sheets["GCodeSummary"];
            }
            catch
            {
                worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Sheets.Add();
                worksheet.Name = "GCodeSummary";
            }

            if (excelApp != null && workbook != null && worksheet != null)
            {
                try
                {
                    // Anything already on the summary sheet in the copy is wiped before the new
                    // table is written.
                    worksheet.UsedRange.Clear();

                    worksheet.Cells[1, 1] = "更新日";
                    worksheet.Cells[1, 2] = "レイヤー";
                    worksheet.Cells[1, 3] = "セクション";
                    worksheet.Cells[1, 4] = "パス長さ (mm)";
                    worksheet.Cells[1, 5] = "所要時間 (分)";

                    // Row 2 column 1 holds the export time and row 3 column 1 the G-code folder.
                    // Data rows also start at row 2, but in columns 2 to 5, so the first two rows
                    // share these cells.
                    int row = 2;
                    int totalRows = pointData.Count;
                    int writtenCount = 0;

                    worksheet.Cells[row, 1] = DateTime.Now;
                    ((Microsoft.Office.Interop.Excel.Range)worksheet.Cells[row, 1]).NumberFormat = "yyyy/MM/dd HH:mm";

                    worksheet.Cells[row + 1, 1] = gcodeFolderPath;

                    var progress = new ProgressDialog { Title = "Excel Export Progress" };
                    progress.Show();
                    
                    // RhinoApp.Wait lets pending UI events run, so the progress dialog paints and
                    // its cancel request can be read inside the loop.
                    RhinoApp.Wait();
                    foreach (var kvp in pointData)
                    {
                        // On cancel the loop stops, but the rows already written are still saved
                        // below.
                        if (progress.CancelRequested)
                        {
                            RhinoApp.WriteLine("Excel出力がキャンセルされました。");
                            progress.Close();
                            break;
                        }
                        int layer = kvp.Key.layer;
                        int section = kvp.Key.section;

                        double extrudedLength = 0.0;
                        double totalTime = 0.0;
                        Point3d? prevPoint = null;

                        // Each segment's length counts toward the extruded length when its end
                        // point has a non-zero E, and every segment adds dist / F to the time. For
                        // example, (0,0,0) to (10,0,0) with E 0.5 and F 600 adds 10 mm and 10 /
                        // 600 ≈ 0.0167, which is minutes when F is in mm per minute. A segment
                        // with F of 0 adds no time.
                        foreach (var (point, e, f) in kvp.Value)
                        {
                            if (prevPoint != null)
                            {
                                var dist = point.DistanceTo((Point3d)prevPoint);
                                if (e != 0)
                                {
                                    extrudedLength += dist;
                                }
                                var time = f > 0 ? (dist / f) : 0.0;
                                totalTime += time;
                            }
                            prevPoint = point;
                        }

                        // Rows follow the dictionary's enumeration order, one row per file.
                        worksheet.Cells[row, 2] = layer;
                        worksheet.Cells[row, 3] = section;
                        worksheet.Cells[row, 4] = extrudedLength;
                        worksheet.Cells[row, 5] = totalTime;
                        row++;

                        writtenCount++;
                        progress.UpdateProgress(writtenCount, totalRows);
                        // The same progress values are also posted to the UI thread, and Wait lets
                        // that update run before the next file.
                        Application.Instance.AsyncInvoke(() => progress.UpdateProgress(writtenCount, totalRows));
                        RhinoApp.Wait();
                    }


                    progress.SafeClose();

                    workbook.Save();

                    // Excel is made visible only after saving, so the user sees the finished
                    // workbook.
                    excelApp.Visible = true;
                }
                finally
                {
                    // Each COM wrapper obtained above is released here, whether or not the writing
                    // succeeded; the stand-in's plain objects are not COM objects and are skipped.
                    static void Release(object o) { if (System.Runtime.InteropServices.Marshal.IsComObject(o)) System.Runtime.InteropServices.Marshal.ReleaseComObject(o); }
                    Release(worksheet);
                    Release(sheets);
                    Release(workbook);
                    Release(workbooks);
                    Release(excelApp);
                }
            }
        }
    }
}
