/*
 * Turns the section curves under a chosen layer path into one G-code file per curve. RunCommand
 * drives the flow: it resolves the project, parent and filter layers, sets layer visibility, and
 * splits the filter layer's children into section layers and a Printer layer. The Printer curves
 * define a frame that every curve is moved into. Section curves are grouped by rounded Z and
 * sampled into points, E values and feedrates using settings read from an Excel "Profile" sheet. A
 * blue point-cloud preview stays on screen until the user confirms, and then the files are
 * written. The per-Z dictionaries and the sorted zValues list are shared between both passes and
 * must stay index-aligned with the curve lists in sectionCurves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Eto.Forms;
using MIVENIX.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace MIVENIX.Commands
{
    public class GenerateGCode : Rhino.Commands.Command
    {
        public GenerateGCode()
        {
            // Keeps the most recently constructed command object reachable through the static
            // Instance property.
            Instance = this;
        }

        public static GenerateGCode Instance { get; private set; }

        /// <summary>
        /// The name typed at the Rhino command line to run the command.
        /// </summary>
        public override string EnglishName => "mivenixGenerateGCode";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The dialog yields a "::"-joined layer path. A null or empty result ends the command
            // with Failure before any geometry is touched.
            var selectedLayer = ShowLayerSelectionDialogEto(doc);
            if (string.IsNullOrEmpty(selectedLayer))
            {
                return Rhino.Commands.Result.Failure;
            }

            // The returned list is ordered project, parent, filter, and
            // SetVisibilityAndCollectLayers reads it by those positions.
            var layers = GetLayersFromSelection(doc, selectedLayer);
            if (layers == null)
            {
                return Rhino.Commands.Result.Failure;
            }

            var (parentLayer, sectionLayers, printerLayers) = SetVisibilityAndCollectLayers(doc, layers);

            // The Printer layer must hold curves named limitZone, yDist and xDist plus at least
            // two other curves, because they are dereferenced and circles[0] and circles[1] are
            // indexed below without checks.
            var (limitZoneBoundary, yDist, xDist, circles) = GetPrinterLayerCurves(doc, printerLayers);

            // Builds a plane with its origin at yDist's start, its X axis toward xDist's end and
            // its Y axis along yDist. The change-of-basis transform between WorldXY and that plane
            // is applied to the printer curves here and to the section curves in GetSectionCurves,
            // so that every later coordinate, quadrant and layerCenter is expressed in one frame.
            var orient = Transform.ChangeBasis(Plane.WorldXY, new Plane(yDist.PointAtStart, xDist.PointAtEnd - yDist.PointAtStart, yDist.PointAtEnd - yDist.PointAtStart));

            // Only the limit boundary and the first two circles are reoriented, because they are
            // the only printer curves that are drawn or tested afterwards.
            new List<Curve> { limitZoneBoundary, circles[0], circles[1] }.ForEach(c => c.Transform(orient));

            var (sectionCurves, zValues) = GetSectionCurves(doc, sectionLayers, orient);

            // Extrudes the limit boundary up to 100 above the highest layer key, making a wall
            // that every travel line is tested against. At least one section curve is needed,
            // since Max on an empty key set throws.
            var limitZoneSrf = Surface.CreateExtrusion(limitZoneBoundary, new Vector3d(0, 0, sectionCurves.Keys.Max() + 100));

            if (limitZoneSrf == null)
            {
                return Rhino.Commands.Result.Failure;
            }

            // Closing the export dialog returns Cancel rather than Failure.
            var (profileFilePath, gcodeFolderPath, newFolderName) = GetFolderPaths(parentLayer);
            if (string.IsNullOrEmpty(profileFilePath) || string.IsNullOrEmpty(gcodeFolderPath) || string.IsNullOrEmpty(newFolderName))
            {
                return Rhino.Commands.Result.Cancel;
            }

            // Every key read later by indexer (LayerHeight, Obstacle Height, Ftravel_speed, Z_Hop,
            // Nozzle, E Multiplier, F_speed, Intersection radius, Flow Reduction, Segment Length)
            // must be present, or a KeyNotFoundException is raised.
            var settings = LoadSettingsFromXlsx(profileFilePath);
            if (settings == null)
            {
                return Rhino.Commands.Result.Failure;
            }

            // All three dictionaries are keyed by layer Z and hold one inner list per curve, in
            // the same order as sectionCurves[z]. The write pass relies on index i matching across
            // them.
            var allPointsDic = new Dictionary<double, List<List<Point3d>>>();
            var allEValues = new Dictionary<double, List<List<double>>>();
            var allFeedrate = new Dictionary<double, List<List<double>>>();

            int totalKeys = sectionCurves.Count;
            int processedCount = 0;

            // The progress dialog is non-modal, and RhinoApp.Wait lets it paint before the heavy
            // loop starts.
            var progressForm = new ProgressDialog();
            progressForm.Show();
            RhinoApp.Wait();

            List<Point3d> allPoints = new List<Point3d>();

            // An interval of 1 makes the modulo test below true after every layer, so the progress
            // bar advances once per Z.
            int uiUpdateInterval = 1;

            foreach (var kvp in sectionCurves)
            {
                // Cancellation is checked before each layer and again before each curve, so a
                // request takes effect within one curve's sampling.
                if (progressForm.CancelRequested)
                {
                    RhinoApp.WriteLine("処理がキャンセルされました。");
                    progressForm.Close();
                    return Rhino.Commands.Result.Failure;
                }

                double z = kvp.Key;
                var curveList = kvp.Value;

                var allPointsL = new List<List<Point3d>>();
                var allEValuesL = new List<List<double>>();
                var allFeedrateL = new List<List<double>>();

                foreach (var curve in curveList)
                {
                    if (progressForm.CancelRequested)
                    {
                        RhinoApp.WriteLine("処理がキャンセルされました。");
                        progressForm.Close();
                        return Rhino.Commands.Result.Failure;
                    }

                    // Self-intersection points found at 0.01 tolerance are the spots where
                    // CurveToPointEF reduces flow.
                    CurveIntersections selfIntersections = Intersection.CurveSelf(curve, 0.01);
                    var (points, EValues, feedrates) = CurveToPointEF(curve, selfIntersections, settings);

                    allPointsL.Add(points);
                    allEValuesL.Add(EValues);
                    allFeedrateL.Add(feedrates);

                    // Every sampled point is also pooled into one flat list for the preview cloud.
                    allPoints.AddRange(points);
                }

                allPointsDic[z] = allPointsL;
                allEValues[z] = allEValuesL;
                allFeedrate[z] = allFeedrateL;
                processedCount++;

                if (processedCount % uiUpdateInterval == 0 || processedCount == totalKeys)
                {
                    // The progress update is posted to the UI thread, and Wait gives it a chance
                    // to run while the command loop keeps the main thread busy.
                    Application.Instance.AsyncInvoke(() => progressForm.UpdateProgress(processedCount, totalKeys));
                    RhinoApp.Wait();
                }
            }

            progressForm.SafeClose();

            var pointCloud = new PointCloud(allPoints);

            bool continueProcessing = false;

            // Runs on every viewport redraw. Once the user has confirmed, the next redraw removes
            // the handler and disposes the cloud, so the preview disappears after that last frame.
            void OnDrawForeground(object sender, DrawEventArgs e)
            {
                e.Display.DrawPointCloud(pointCloud, 2, Color.Blue);
                new List<Curve> { limitZoneBoundary, circles[0], circles[1] }.ForEach(c => e.Display.DrawCurve(c, Color.Gray, 1));

                if (continueProcessing)
                {
                    DisplayPipeline.DrawForeground -= OnDrawForeground;
                    pointCloud.Dispose();
                }
            }

            DisplayPipeline.DrawForeground += OnDrawForeground;
            RhinoDoc.ActiveDoc.Views.Redraw();

            // Enter accepts the default string and counts as Continue. The Cancel option, or any
            // other result such as Escape, detaches the preview and ends the command with Failure.
            while (!continueProcessing)
            {
                var go = new GetOption();
                go.SetCommandPrompt("続行しますか？");
                go.AddOption("Continue");
                go.AddOption("Cancel");
                go.SetDefaultString("Continue");
                GetResult res = go.Get();

                // GotDefault is true when the prompt was answered by accepting "Continue" with
                // Enter rather than by clicking an option.
                bool defaultSelected = go.GotDefault();

                if (res == GetResult.Option || defaultSelected)
                {
                    if (defaultSelected)
                    {
                        continueProcessing = true;
                    }
                    else if (go.Option().EnglishName == "Continue")
                    {
                        continueProcessing = true;
                    }
                    else
                    {
                        RhinoApp.WriteLine("キャンセルされました。処理を終了します。");
                        DisplayPipeline.DrawForeground -= OnDrawForeground;
                        return Rhino.Commands.Result.Failure;
                    }
                }
                else
                {
                    RhinoApp.WriteLine("処理が中断されました。");
                    DisplayPipeline.DrawForeground -= OnDrawForeground;
                    return Rhino.Commands.Result.Failure;
                }

                // This redraw runs the handler once more after confirmation, and that run detaches
                // the handler and disposes the cloud.
                RhinoDoc.ActiveDoc.Views.Redraw();
            }

            var processPath = CreateFolder(gcodeFolderPath, newFolderName);

            // Header lines for every file. G90 selects absolute XYZ and M83 selects relative
            // extrusion, so each E value is the amount for that single move. G92 E0 resets the
            // extruder position.
            var StartGcode = new List<string> { "G90", "M83", "G92 E0" };
            var beforeGcode = new List<string> { ";Start process_" };
            var afterGcode = new List<string> { ";End process_" };

            var layerHeight = settings["LayerHeight"];
            var heightOfBarrier = settings["Obstacle Height"];
            var travelSpeed = settings["Ftravel_speed"];
            var zHop = settings["Z_Hop"];

            // The second pass walks the same dictionary, so curve index i lines up with the point,
            // E and feedrate lists stored in the first pass.
            foreach (var kvp in sectionCurves)
            {
                double z = kvp.Key;
                var layerCurves = kvp.Value;

                var pointsPerLayer = allPointsDic[z];
                var eValuesPerLayer = allEValues[z];
                var fedratesPerLayer = allFeedrate[z];

                // In the oriented frame the printer centre is the XY origin. It is placed at the
                // layer's Z and serves as the pivot for detour arcs.
                var layerCenter = new Point3d(0, 0, z);

                // Each Z level gets its own subfolder, and the 1-based layer number prefixes the
                // file names inside it.
                var (curPath, curLayerNumber) = CreateChildFolder(z, zValues, processPath);
                var fgcodesList = new List<(string fileName, List<string> gcodesPerCurve)>();

                for (int i = 0; i < layerCurves.Count; i++)
                {
                    var curve = layerCurves[i];

                    var curvePoints = pointsPerLayer[i];
                    var eValues = eValuesPerLayer[i];
                    var feedrates = fedratesPerLayer[i];

                    var startPointforGcode = new List<Point3d>();
                    var endPointforGcode = new List<Point3d>();

                    // The approach height depends on the obstacle height. Example with layerHeight
                    // 10, zHop 5 and obstacle 100: a start at Z 50 is not above 100, so the
                    // approach comes in at 50+5+100+10 = 165, dips to 47.5 (a quarter layer
                    // below), then moves up to 50. A start at Z 150 would approach from 155
                    // instead.
                    if (curvePoints[0].Z > heightOfBarrier)
                    {
                        startPointforGcode.Add(new Point3d(curvePoints[0].X, curvePoints[0].Y, curvePoints[0].Z + zHop));
                        startPointforGcode.Add(new Point3d(curvePoints[0].X, curvePoints[0].Y, curvePoints[0].Z - layerHeight / 4));
                        startPointforGcode.Add(curvePoints[0]);

                        // The retreat lifts straight up from the last point by the same offset
                        // that was used for the approach.
                        endPointforGcode.Add(new Point3d(curvePoints[curvePoints.Count - 1].X, curvePoints[curvePoints.Count - 1].Y, curvePoints[curvePoints.Count - 1].Z + zHop));
                    }
                    else
                    {
                        startPointforGcode.Add(new Point3d(curvePoints[0].X, curvePoints[0].Y, curvePoints[0].Z + zHop + heightOfBarrier + layerHeight));
                        startPointforGcode.Add(new Point3d(curvePoints[0].X, curvePoints[0].Y, curvePoints[0].Z - layerHeight / 4));
                        startPointforGcode.Add(curvePoints[0]);

                        endPointforGcode.Add(new Point3d(curvePoints[curvePoints.Count - 1].X, curvePoints[curvePoints.Count - 1].Y, curvePoints[curvePoints.Count - 1].Z + zHop + heightOfBarrier + layerHeight));
                    }

                    // Travel moves get a single feedrate and a single E of 0. GenerateGcode clamps
                    // its list indices to the last element, so these apply to every point.
                    var startTravelGcode = GenerateGcode(startPointforGcode, new List<double> { travelSpeed }, new List<double> { 0 });
                    var endTravelGcode = GenerateGcode(endPointforGcode, new List<double> { travelSpeed }, new List<double> { 0 });
                    var generatedGcodes = GenerateGcode(curvePoints, feedrates, eValues);

                    // File order is: header, approach, start marker, print moves, end marker, then
                    // either the straight retreat or a detour arc.
                    var allGcodes = new List<string>();
                    allGcodes.AddRange(StartGcode);
                    allGcodes.AddRange(startTravelGcode);
                    allGcodes.AddRange(beforeGcode);
                    allGcodes.AddRange(generatedGcodes);
                    allGcodes.AddRange(afterGcode);

                    // The next target is the following curve in the same layer or, for the last
                    // curve, the first curve of the next Z level. With neither available the
                    // travel line stays null and the plain retreat is used.
                    Curve nextTravelLine = null;
                    Curve nextCurve = null;

                    var lastPoint = curve.PointAtEnd;

                    if (i < layerCurves.Count - 1)
                    {
                        nextCurve = layerCurves[i + 1];
                        nextTravelLine = new Line(lastPoint, nextCurve.PointAtStart).ToNurbsCurve();
                    }
                    else
                    {
                        // zValues is sorted ascending, so the entry after the current Z is the
                        // next layer up.
                        int currentZIndex = zValues.IndexOf(z);

                        if (currentZIndex != -1 && currentZIndex < zValues.Count - 1)
                        {
                            double nextZ = zValues[currentZIndex + 1];
                            if (sectionCurves.TryGetValue(nextZ, out var nextZCurveList))
                            {
                                nextCurve = nextZCurveList[0].DuplicateCurve();
                                // Drops a copy of the next layer's first curve to the current Z,
                                // so the travel line and the detour are tested in the current
                                // layer's plane.
                                Vector3d moveVector = new Vector3d(0, 0, z - nextZ);
                                nextCurve.Transform(Transform.Translation(moveVector));
                                nextTravelLine = new Line(lastPoint, nextCurve.PointAtStart).ToNurbsCurve();
                            }
                        }
                    }

                    // Travel lines no longer than one layer height skip the wall test and use the
                    // plain retreat.
                    if (nextTravelLine != null && nextTravelLine.GetLength() > layerHeight)
                    {
                        // A straight travel that would cross the extruded limit wall is replaced
                        // by an arc around layerCenter, flown at the retreat height.
                        if (CheckIntersection(limitZoneSrf, nextTravelLine, 0.01))
                        {
                            // Both directions run from the layer centre to the travel line's ends,
                            // and are scaled to 1800 when the travel starts close to the centre.
                            var (startDir, endDir) = GetDirectionFromPlaneCenter(nextTravelLine, layerCenter);

                            var currentQuadrant = GetCurveQuadrant(curve);
                            var nextQuadrant = GetCurveQuadrant(nextCurve);

                            // The sign of the returned angle sets the sweep direction: positive is
                            // counterclockwise and negative is clockwise, as seen from +Z.
                            var travelangle = GetBypassAngle(startDir, endDir, currentQuadrant, nextQuadrant);

                            var perpDir1 = startDir;

                            // Rotating the vector a quarter turn about Z gives a Y axis for the
                            // arc plane that keeps the plane's normal pointing up, so positive arc
                            // angles sweep counterclockwise.
                            perpDir1.Transform(Transform.Rotation(Math.PI / 2, layerCenter));
                            // The arc radius is the start direction's length, so a scaled
                            // direction puts the arc on the 1800 circle.
                            Arc arc = new Arc(new Plane(layerCenter, startDir, perpDir1), startDir.Length, travelangle);

                            Point3d[] points;
                            // Dividing into 4 spans with ends included yields 5 points: the arc's
                            // start, its end and 3 evenly spaced points between.
                            arc.ToNurbsCurve().DivideByCount(4, true, out points);

                            // Every arc point is set to the retreat Z, so the whole detour is
                            // flown at the lifted height.
                            var liftedArcPoints = points.Select(p => new Point3d(p.X, p.Y, endPointforGcode[0].Z)).ToList();
                            var curvedTravelGcode = GenerateGcode(liftedArcPoints, new List<double> { travelSpeed }, new List<double> { 0 });

                            allGcodes.AddRange(curvedTravelGcode);
                        }
                        else
                        {
                            allGcodes.AddRange(endTravelGcode);
                        }
                    }
                    else
                    {
                        allGcodes.AddRange(endTravelGcode);
                    }

                    // Example: layer number 3 and i = 1 give "003_A_02.gcode". Both numbers are
                    // 1-based and zero-padded.
                    fgcodesList.Add(($"{curLayerNumber:D3}_A_{i + 1:D2}.gcode", allGcodes));
                }

                foreach (var entry in fgcodesList)
                {
                    var fileName = entry.fileName;
                    var fGcodes = entry.gcodesPerCurve;
                    var filePath = Path.Combine(curPath, fileName);
                    // WriteAllLines replaces any existing file with the same name, so re-running
                    // into the same folder overwrites earlier output.
                    File.WriteAllLines(filePath, fGcodes);

                    RhinoApp.WriteLine("saved to ... " + filePath);
                }
            }

            RhinoApp.WriteLine("Complete");

            return Rhino.Commands.Result.Success;
        }

        private string ShowLayerSelectionDialogEto(RhinoDoc doc)
        {
            // The dialog is shown semi-modally over Rhino's main window, and SelectedLayer is read
            // once it has closed.
            var dialog = new LayerSelectionDialog(doc);

            var owner = RhinoEtoApp.MainWindow;
            dialog.ShowSemiModal(doc, owner);

            var selectedLayer = dialog.SelectedLayer;

            if (string.IsNullOrEmpty(selectedLayer))
            {
                RhinoApp.WriteLine("キャンセルされました");
                return null;
            }

            return selectedLayer;
        }


        private (string profileFilePath, string gcodeFolderPath, string newFolderName) GetFolderPaths(Layer parentLayer)
        {
            // Also asks for a new folder name, which becomes a subfolder of the chosen G-code
            // folder.
            var dialog = new ExportSettingsDialog(includeNewFolderName: true);

            var owner = RhinoEtoApp.MainWindow;
            dialog.ShowSemiModal(RhinoDoc.ActiveDoc, owner);

            // Result is false when the dialog was dismissed, and RunCommand then treats the null
            // tuple as a cancel.
            if (dialog.Result)
            {
                return (dialog.ProfileFilePath, dialog.GcodeFolderPath, dialog.NewFolderName);
            }
            else
            {
                RhinoApp.WriteLine("キャンセルされました");
                return (null, null, null);
            }
        }

        private string CreateFolder(string selectedFolderPath, string folderName)
        {
            // An existing folder with the same name is reused rather than replaced.
            string folderPath = Path.Combine(selectedFolderPath, folderName);

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            return folderPath;
        }

        /// <summary>
        /// Reads keys from row 1 and values from row 2 in columns 1 to 13. Cells that are empty or
        /// not numeric are skipped, and a repeated key keeps the value from the rightmost column.
        /// </summary>
        public static Dictionary<string, double> LoadSettingsFromXlsx(string filePath)
        {
            var settings = new Dictionary<string, double>();

            // Starts Excel. The workbook's "Profile" sheet must exist or null is returned.
            Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
            // Only real COM objects are released; the stand-in's plain objects are not.
            static void Release(object o) { if (Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); }
            Microsoft.Office.Interop.Excel.Workbooks workbooks = excel.Workbooks;
            Microsoft.Office.Interop.Excel.Workbook workbook = workbooks.Open(filePath);
            Microsoft.Office.Interop.Excel.Sheets sheets = workbook.Sheets;

            Microsoft.Office.Interop.Excel.Worksheet sheet;
            try
            {
                // Load data from the "Profile" sheet
                sheet = workbook.Sheets["Profile"];
            }
            catch (Exception ex)
            {
                // A missing "Profile" sheet ends the load with null, and RunCommand then returns
                // Failure.
                RhinoApp.WriteLine("Error loading settings from xlsx: " + ex.Message);
                return null;
            }

            if (workbook != null && sheet != null)
            {
                try
                {
                    excel.Visible = false;

                    // Load data from the "Profile" sheet
                    for (int col = 1; col < 14; col++)
                    {
                        // Example: A1 "Nozzle" with A2 "10" stores settings["Nozzle"] = 10, while
                        // a value such as "95%" fails TryParse and is left out.
                        Microsoft.Office.Interop.Excel.Range keyCell = sheet.Cells[1, col] as Microsoft.Office.Interop.Excel.Range;
                        Microsoft.Office.Interop.Excel.Range valueCell = sheet.Cells[2, col] as Microsoft.Office.Interop.Excel.Range;
                        if (keyCell != null && valueCell != null && keyCell.Value != null && valueCell.Value != null)
                        {
                            string key = keyCell.Value.ToString();
                            double value = 0.0;
                            // double.TryParseで数値のみでないとパースできなかった場合の条件分岐、%表記が含まれると数値のみではなくなる。
                            if (double.TryParse(valueCell.Value.ToString(), out value))
                            {
                                settings[key] = value;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Error loading settings from xlsx: " + ex.Message);

                    // On a read error null is returned; the finally block releases the COM
                    // objects and closes Excel.
                    return null;
                }
                finally
                {
                    // Release order runs from the innermost object outward: sheet, sheets, then
                    // the workbook (closed without saving), workbooks, and finally the Excel
                    // application after Quit.
                    Release(sheet);
                    Release(sheets);
                    workbook.Close(false);
                    Release(workbook);
                    Release(workbooks);
                    excel.Quit();
                    Release(excel);
                }
            }
            // The dictionary may be partial, and a missing key fails only when it is looked up
            // later.
            return settings;
        }

        /// <summary>
        /// The index is the 1-based position of z in zValues; a z that is not in the list gives 0.
        /// Example: z = 250 as the third entry gives folder "A_003_250" and index 3.
        /// </summary>
        public static (string fullPath, int index) CreateChildFolder(double z, List<double> zValues, string parentFolderPath)
        {
            int index = zValues.IndexOf(z) + 1;
            string childFolderName = $"A_{index:D3}_{(int)z}";
            string childFolderPath = Path.Combine(parentFolderPath, childFolderName); // 親フォルダパスに相対的なパスを結合

            if (!Directory.Exists(childFolderPath))
            {
                Directory.CreateDirectory(childFolderPath);
            }

            return (childFolderPath, index);
        }

        /// <summary>
        /// Samples the curve at equal arc-length steps and returns three lists of the same length:
        /// points, per-move E values, and feedrates. Flow is reduced near self-intersections, and
        /// the opening moves use a slowed feed.
        /// </summary>
        public static (List<Point3d> points, List<double> EValues, List<double> feedrates) CurveToPointEF(Curve curve, CurveIntersections selfIntersections, Dictionary<string, double> settings)
        {
            // Load settings from settings parameter
            double nozzle = settings["Nozzle"];
            // Layer height, nozzle and the E multiplier set how much is extruded per unit of
            // travel. Intersection radius and flow reduction control the thinning near crossings.
            double layerHeight = settings["LayerHeight"];
            double eMultiplier = settings["E Multiplier"];
            double feedRate = settings["F_speed"];
            var intersectionRadius = settings["Intersection radius"];
            var flowReduction = settings["Flow Reduction"];
            var segmentLength = settings["Segment Length"];

            // E calculation
            var extrusionFactor = nozzle * layerHeight / (Math.PI * Math.Pow(1.75 / 2, 2)) * (0.0044 * eMultiplier / 100);

            // feedrates calculation
            double fInitialFeedrate = feedRate * 0.75;
            // Seconds of printing counted so far at the slowed feed, used below to decide when the
            // full feed resumes.
            double accumulatedSeconds = 0;

            // Calculate the number of segments; a shorter last segment reaches the curve end.
            double curveLength = curve.GetLength();
            // Example: length 95 with segment length 10 gives 10 segments and 11 points, the last
            // placed at 95. A zero-length curve gives a single point.
            int numSegments = (int)Math.Ceiling(curveLength / segmentLength);
            List<Point3d> interPoints = new List<Point3d>();

            // Crossings that exactly equal the curve's start or end point, such as the seam of a
            // closed curve, are excluded from flow reduction.
            foreach (var ccx in selfIntersections)
            {
                Point3d point = ccx.PointA;
                if (!curve.PointAtStart.Equals(point))
                {
                    if (!curve.PointAtEnd.Equals(point))
                    {
                        interPoints.Add(point);
                    }
                }
            }

            // Extract points
            Point3d[] points = new Point3d[numSegments + 1];

            // pointをCurveから抽出する、Parallel.Forを使って高速化
            Parallel.For(0, numSegments + 1, i =>
            {
                // Each parallel iteration works on its own copy of the curve, and each one writes
                // only its own array slot.
                Curve localCurve = curve.DuplicateCurve();
                double length = Math.Min(i * segmentLength, curveLength);
                double t;

                if (localCurve.LengthParameter(length, out t))
                {
                    // If the length lookup fails, the slot holds Point3d.Unset instead.
                    points[i] = localCurve.PointAt(t);
                }
                else
                {
                    points[i] = Point3d.Unset;
                }
            });

            // Calculate Extrusion Values
            double[] EValues = new double[numSegments + 1];
            // The first point is only the starting position, so nothing is extruded to reach it.
            EValues[0] = 0;

            // Each E depends only on two neighbouring points, so the values can be computed in
            // parallel.
            Parallel.For(1, numSegments + 1, i =>
            {
                double distance = points[i].DistanceTo(points[i - 1]);
                double reductionFactor = 1.0;

                foreach (var interPoint in interPoints)
                {
                    // The first self-intersection within the radius sets the reduction and ends
                    // the search, so factors never compound. Example: a step of 10 with flow
                    // reduction 0.5 extrudes 5 × extrusionFactor.
                    if (points[i].DistanceTo(interPoint) < intersectionRadius)
                    {
                        reductionFactor = flowReduction;
                        break;
                    }
                }

                var e = distance * reductionFactor * extrusionFactor;
                // Negative results are clamped to zero extrusion.
                EValues[i] = e < 0 ? 0 : e;
            });

            // The first point carries the full feedrate.
            var feedrates = new List<double>(numSegments + 1);
            feedrates.Add(feedRate);

            // This loop runs sequentially because each step's feed depends on the time accumulated
            // by the steps before it.
            for (int i = 1; i < numSegments + 1; i++)
            {
                double distance = points[i].DistanceTo(points[i - 1]);
                double currentFeedrate = feedRate;

                // accumulatedSeconds sums time: units divided by units per minute, times
                // 60, gives seconds. Segments keep the slow feed until more than 5 s has
                // accumulated. At 4500 with 10-unit segments each adds about 0.133 s, so about 38
                // segments print slowly.
                if (accumulatedSeconds <= 5)
                {
                    accumulatedSeconds += (distance / fInitialFeedrate) * 60;
                    currentFeedrate = fInitialFeedrate;
                }

                // A negative slowed feed is replaced by the configured feedRate.
                if (currentFeedrate < 0)
                    currentFeedrate = feedRate;

                feedrates.Add(currentFeedrate);
            }

            // Index i of each list describes the move to points[i]. Every list has numSegments+1
            // entries.
            return (new List<Point3d>(points), new List<double>(EValues), feedrates);
        }

        /// <summary>
        /// Emits one G1 line per point. Feed and E lists shorter than the point list reuse their
        /// last element. F is rounded to a whole number; X, Y, Z and E are rounded to 4 decimals.
        /// </summary>
        public static List<string> GenerateGcode(List<Point3d> points, List<double> feedRates, List<double> extrusionValues)
        {
            StringBuilder gcode = new StringBuilder();

            if (points == null || points.Count == 0)
            {
                // An empty point list still produces one F/E-only line, which needs at least one
                // feed and one E value.
                gcode.Append($"G1 F{Math.Round(feedRates[0], 0)} E{Math.Round(extrusionValues[0], 4)}");
            }
            else
            {
                for (int i = 0; i < points.Count; i++)
                {
                    gcode.Append($"G1 F{Math.Round(feedRates[Math.Min(i, feedRates.Count - 1)], 0)} " +
                                 $"X{Math.Round(points[i].X, 4)} Y{Math.Round(points[i].Y, 4)} Z{Math.Round(points[i].Z, 4)} " +
                                 $"E{Math.Round(extrusionValues[Math.Min(i, extrusionValues.Count - 1)], 4)}");

                    if (i < points.Count - 1)
                        gcode.Append("\n");
                }
            }

            // The joined text is split back into a list so callers can append its lines directly
            // to a file's line list.
            return gcode.ToString().TrimEnd('\n').Split('\n').ToList();
        }

        /// <summary>
        /// Collects the crossing points between every pair of curves, leaving out any point that
        /// equals an end of either curve. Overlap events are ignored, and exact duplicates collapse
        /// in the set.
        /// </summary>
        public static HashSet<Point3d> FindIntersections(List<Curve> inputCurves, double intersectionRadius)
        {
            HashSet<Point3d> intersections = new HashSet<Point3d>();

            for (int i = 0; i < inputCurves.Count; i++)
            {
                for (int j = i + 1; j < inputCurves.Count; j++)
                {
                    CurveIntersections x = Intersection.CurveCurve(inputCurves[i], inputCurves[j], 0.01, 0.01);

                    if (x != null)
                    {
                        foreach (var xevent in x)
                        {
                            if (xevent.IsPoint)
                            {
                                Point3d point = xevent.PointA;

                                if (!inputCurves[i].PointAtStart.Equals(point))
                                {
                                    if (!inputCurves[i].PointAtEnd.Equals(point))
                                    {
                                        if (!inputCurves[j].PointAtStart.Equals(point))
                                        {
                                            if (!inputCurves[j].PointAtEnd.Equals(point))
                                            {
                                                intersections.Add(point);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return intersections;
        }

        public static bool CheckIntersection(Surface surface, Curve curve, double tolerance)
        {
            CurveIntersections x = Intersection.CurveSurface(curve, surface, tolerance, tolerance);
            // Any curve-surface event, whether a point or an overlap, counts as a hit.
            return x != null && x.Count > 0;
        }

        /// <summary>
        /// Works only in XY. The unsigned angle between the flattened vectors is split into
        /// counterclockwise and clockwise sweeps using the sign of the cross product's Z. Example:
        /// (1,0) to (0,1) gives counterclockwise π/2 and clockwise 3π/2.
        /// </summary>
        public static (double counterclockwiseAngle, double clockwiseAngle) GetDirectedAngles(Vector3d v1, Vector3d v2)
        {
            var v1PlaneXY = new Vector3d(v1.X, v1.Y, 0);
            var v2PlaneXY = new Vector3d(v2.X, v2.Y, 0);

            double angle = Vector3d.VectorAngle(v1PlaneXY, v2PlaneXY);

            // Taking the dot product of the cross product with the world Z axis yields the cross
            // product's Z component.
            var crossZ = Vector3d.Multiply(Vector3d.CrossProduct(v1PlaneXY, v2PlaneXY), Plane.WorldXY.Normal);

            double counterclockwiseAngle;
            double clockwiseAngle;

            if (crossZ > 0)
            {
                counterclockwiseAngle = angle;
                clockwiseAngle = 2 * Math.PI - angle;
            }
            else if (crossZ < 0)
            {
                clockwiseAngle = angle;
                counterclockwiseAngle = 2 * Math.PI - angle;
            }
            else
            {
                // Parallel or opposite vectors have a zero cross Z, so both sweeps equal the
                // unsigned angle: 0 or π.
                counterclockwiseAngle = angle;
                clockwiseAngle = angle;
            }

            return (counterclockwiseAngle, clockwiseAngle);
        }

        public static (Vector3d startDir, Vector3d endDir) GetDirectionFromPlaneCenter(Curve travelLine, Point3d center)
        {
            Point3d startpt = travelLine.PointAtStart;
            Point3d endpt = travelLine.PointAtEnd;

            // When the travel start is closer than 1650 to the layer centre, both directions are
            // scaled to length 1800, so the detour arc runs at that radius; otherwise both keep
            // their own length.
            var dis = 1650;

            // Both vectors run from the centre to the travel line's ends. Only the start's
            // distance decides whether they are rescaled.
            Vector3d startDir = startpt - center;
            Vector3d endDir = endpt - center;

            if (startpt.DistanceTo(center) < dis)
            {
                startDir.Unitize();
                startDir *= 1800;

                endDir.Unitize();
                endDir *= 1800;

            }

            return (startDir, endDir);
        }

        /// <summary>
        /// Classifies the curve by its bounding-box centre in the oriented frame. A centre lying on
        /// either axis returns 0. Example: a centre at (−5, 3) returns 2.
        /// </summary>
        public static int GetCurveQuadrant(Curve curve)
        {
            BoundingBox boundingBox = curve.GetBoundingBox(true);
            Point3d center = boundingBox.Center;

            if (center.X > 0 && center.Y > 0) return 1;
            if (center.X < 0 && center.Y > 0) return 2;
            if (center.X < 0 && center.Y < 0) return 3;
            if (center.X > 0 && center.Y < 0) return 4;

            return 0; // 予期しないケース
        }

        /// <summary>
        /// When the quadrants differ, leaving quadrant 4 sweeps counterclockwise and entering 4
        /// sweeps clockwise. Otherwise, moving to a lower-numbered quadrant sweeps clockwise and
        /// moving to a higher one counterclockwise. Example: 2 to 1 goes clockwise. Quadrant 0
        /// takes part in these comparisons as the number 0.
        /// </summary>
        private double GetBypassAngle(Vector3d startDir, Vector3d endDir, int currentQuadrant, int nextQuadrant)
        {
            // ccwAngle sweeps counterclockwise (a positive arc angle); cwAngle is negated below for
            // a clockwise sweep.
            var (ccwAngle, cwAngle) = GetDirectedAngles(startDir, endDir);

            double travelangle = 0;

            if (currentQuadrant != nextQuadrant)
            {
                if (currentQuadrant == 4)
                {
                    travelangle = ccwAngle;

                }
                else if (nextQuadrant == 4)
                {

                    travelangle = -cwAngle;
                }
                else
                {
                    if (currentQuadrant > nextQuadrant)
                    {

                        travelangle = -cwAngle;

                    }
                    else
                    {
                        travelangle = ccwAngle;
                    }
                }
            }
            else
            {
                // Within the same quadrant the shorter sweep wins. Example: counterclockwise 0.3
                // against clockwise 5.98 gives +0.3.
                travelangle = ccwAngle <= cwAngle ? ccwAngle : -cwAngle;
            }

            return travelangle;
        }

        /// <summary>
        /// Hides every non-root layer except the project layer, the parent layer and the parent's
        /// direct children. It then shows the grandchildren of the parent layer. Those
        /// grandchildren under the filter layer are split into the Printer layer and the section
        /// layers. Root layers keep their visibility.
        /// </summary>
        private (Layer parentLayer, List<Layer> orderedFilteredLayers, List<Layer> printerLayer) SetVisibilityAndCollectLayers(RhinoDoc doc, List<Layer> layers)
        {
            Layer projectLayer = layers[0];
            Layer parentLayer = layers[1];
            Layer filterLayer = layers[2];
            var filteredLayers = new List<Layer>();
            var printerLayer = new List<Layer>();

            if (projectLayer != null)
            {
                var parentChildren = doc.Layers.Where(layer0 => layer0.ParentLayerId == parentLayer.Id).ToList();

                foreach (Layer layer in doc.Layers)
                {
                    if (layer.ParentLayerId != Guid.Empty)
                    {
                        if (layer.Id != projectLayer.Id && layer.Id != parentLayer.Id && layer.ParentLayerId != parentLayer.Id)
                        {
                            layer.IsVisible = false;
                        }
                        else
                        {
                            layer.IsVisible = true;
                        }

                        foreach (Layer parentChild in parentChildren)
                        {
                            if (layer.ParentLayerId == parentChild.Id)
                            {
                                layer.IsVisible = true;
                                // The short name is the part after the last "::". Example:
                                // "P::Q::F::Section_12" gives "Section_12".
                                var name = layer.FullPath.Contains("::") ? layer.FullPath.Substring(layer.FullPath.LastIndexOf("::") + 2) : layer.FullPath;

                                if (layer.ParentLayerId == filterLayer.Id && name != "Printer")
                                {
                                    filteredLayers.Add(layer);
                                }
                                else if (layer.ParentLayerId == filterLayer.Id && name == "Printer")
                                {
                                    printerLayer.Add(layer);
                                }
                            }
                        }
                    }
                }
            }

            // Orders section layers by their trailing number compared as an integer, so Section_2
            // comes before Section_10. Names without the pattern get int.MaxValue and keep their
            // relative order at the end.
            var orderedFilteredLayers = filteredLayers
                .OrderBy(l =>
                {
                    Match match = Regex.Match(l.Name, @"Section_(\d+)$");
                    return match.Success ? int.Parse(match.Groups[1].Value) : int.MaxValue;
                })
                .ToList();

            return (parentLayer, orderedFilteredLayers, printerLayer);
        }

        /// <summary>
        /// Each curve is keyed by the rounded Z of its mid-length point after orientation. Example:
        /// 249.6 becomes 250, and 250.5 also becomes 250 because Math.Round rounds halves to even.
        /// Curves from different section layers with the same rounded Z share one key, listed in
        /// section-layer order.
        /// </summary>
        private (Dictionary<double, List<Curve>> zSortedCurveDic, List<double> zValues) GetSectionCurves(RhinoDoc doc, List<Layer> sectionLayers, Transform orient)
        {
            var sectionCurves = new Dictionary<double, List<Curve>>();
            var tempCurves = new List<List<Curve>>();
            var zSets = new HashSet<double>();
            List<double> zValues = new List<double>();

            foreach (Layer layer in sectionLayers)
            {
                var curveList = new List<Curve>();

                foreach (RhinoObject obj in doc.Objects.GetObjectList(ObjectType.Curve))
                {
                    if (obj.Attributes.LayerIndex == layer.Index)
                    {
                        var foundObj = doc.Objects.Find(obj.Id);
                        if (foundObj != null)
                        {
                            if (foundObj.Geometry is Curve curve)
                            {
                                // The curve is moved into the printer frame before its Z is read,
                                // so keys are heights in that frame.
                                curve.Transform(orient);
                                curveList.Add(curve);

                                var midPoint = curve.PointAtNormalizedLength(0.5);
                                zSets.Add(Math.Round(midPoint.Z));
                            }
                        }
                    }
                }

                tempCurves.Add(curveList);
            }

            // Sorted ascending, these keys drive layer numbering and the next-layer lookup.
            zValues = zSets.ToList();
            zValues.Sort();

            // Keys are added in ascending Z, so each list exists before the curves are distributed
            // into it.
            foreach (var z in zValues)
            {
                sectionCurves[z] = new List<Curve>();
            }

            foreach (var curveList in tempCurves)
            {
                foreach (var curve0 in curveList)
                {
                    var midPoint = curve0.PointAtNormalizedLength(0.5);
                    double z = Math.Round(midPoint.Z);
                    sectionCurves[z].Add(curve0);
                }
            }

            return (sectionCurves, zValues);
        }

        /// <summary>
        /// Sorts the Printer layer's curves by object name. When a name repeats, the last such
        /// object in the document list wins. Every curve with any other name, or none, goes to
        /// circles in document order.
        /// </summary>
        private (Curve limitZone, Curve yDist, Curve xDist, List<Curve> circles) GetPrinterLayerCurves(RhinoDoc doc, List<Layer> printerLayers)
        {
            Curve limitZoneCrv = null;
            Curve yDistCrv = null;
            Curve xDistCrv = null;
            var circleCrvs = new List<Curve>();

            foreach (RhinoObject obj in doc.Objects.GetObjectList(ObjectType.Curve))
            {
                foreach (Layer layer in printerLayers)
                {
                    if (obj.Attributes.LayerIndex == layer.Index)
                    {
                        if (obj.Geometry is Curve curve)
                        {
                            if (obj.Name == "limitZone")
                            {
                                limitZoneCrv = curve;
                            }
                            else if (obj.Name == "yDist")
                            {
                                yDistCrv = curve;
                            }
                            else if (obj.Name == "xDist")
                            {
                                xDistCrv = curve;
                            }
                            else
                            {
                                circleCrvs.Add(curve);
                            }
                        }
                    }
                }
            }

            return (limitZoneCrv, yDistCrv, xDistCrv, circleCrvs);
        }

        /// <summary>
        /// The path must have at least three "::" parts, because layerNames[2] is indexed. The
        /// project layer is matched by name alone, while the parent and filter layers must also sit
        /// directly under the layer found before them. The first match wins in each case.
        /// </summary>
        private List<Layer> GetLayersFromSelection(RhinoDoc doc, string selectedLayer)
        {
            var layerNames = selectedLayer.Split(new string[] { "::" }, StringSplitOptions.None);

            var projectLayer = doc.Layers.FirstOrDefault(l => l.Name == layerNames[0]);
            var parentLayer = doc.Layers.FirstOrDefault(l => l.Name == layerNames[1] && l.ParentLayerId == projectLayer?.Id);
            var filterLayer = doc.Layers.FirstOrDefault(l => l.Name == layerNames[2] && l.ParentLayerId == parentLayer?.Id);

            if (projectLayer == null || parentLayer == null || filterLayer == null)
            {
                RhinoApp.WriteLine("レイヤーが見つかりません");
                return null;
            }

            return new List<Layer> { projectLayer, parentLayer, filterLayer };
        }
    }
}
