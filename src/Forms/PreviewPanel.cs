/*
 * Shows a flat wireframe preview of a Rhino block definition on an Eto drawable. LoadDefinition
 * flattens the definition's curves, Brep wireframes and mesh edges into a list of polylines and
 * accumulates their combined bounding box, then resets the view state. OnCanvasPaint fits that box
 * into the canvas and draws each polyline from its X and Y coordinates only, so Z is dropped.
 * Mouse handlers share _lastPos and the drag flags: the wheel changes _zoom, right-drag shifts
 * _pan in screen pixels, and each change repaints.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Point = Eto.Drawing.Point;

namespace MIVENIX.Forms
{
    /// <summary>Block definition preview.
    /// </summary>
    public class PreviewPanel : Panel
    {
        private readonly Drawable _canvas;

        /// <summary>
        /// Filled by LoadDefinition and AddCurve and read by OnCanvasPaint; _bbox is the union of
        /// the source geometry's boxes and sets the fit scale and centre.
        /// </summary>
        private readonly List<Polyline> _lines = new List<Polyline>();
        private BoundingBox _bbox = BoundingBox.Empty;

        /// <summary>
        /// View state put back to these same starting values at the end of each LoadDefinition.
        /// </summary>
        private double _zoom = 1.0;
        private double _yaw = Math.PI / 6.0;
        private double _pitch = Math.PI / 10.0;
        private PointF _pan = new PointF(0, 0);

        /// <summary>
        /// Screen position of the previous mouse event, used to turn each move into a pixel delta
        /// for the drag in progress.
        /// </summary>
        private Point _lastPos;
        private bool _draggingLeft;
        private bool _draggingRight;

        public PreviewPanel()
        {
            BackgroundColor = Colors.White;

            _canvas = new Drawable();
            _canvas.Paint += OnCanvasPaint;
            _canvas.MouseDown += OnCanvasMouseDown;
            _canvas.MouseUp += OnCanvasMouseUp;
            _canvas.MouseMove += OnCanvasMouseMove;
            _canvas.MouseWheel += OnCanvasMouseWheel;

            Content = _canvas;
        }

        /// <summary>
        /// Clears the lines, so the next paint draws only the background and border.
        /// </summary>
        public void ClearPreview()
        {
            _lines.Clear();
            _bbox = BoundingBox.Empty;
            _canvas.Invalidate();
        }

        /// <summary>
        /// block을 전개 하고 Polyline만 뽑아냅니다.
        /// </summary>
        public void LoadDefinition(InstanceDefinition? def)
        {
            // Old geometry is discarded first, so a null definition leaves an empty preview.
            _lines.Clear();
            _bbox = BoundingBox.Empty;

            if (def == null)
            {
                _canvas.Invalidate();
                return;
            }

            RhinoObject[] objects = def.GetObjects();

            if (objects != null)
            {
                for (int i = 0; i < objects.Length; i++)
                {
                    RhinoObject? ro = objects[i];
                    var geom = ro?.Geometry;
                    if (geom == null) continue;

                    // Curves are added directly; Breps add their wireframe curves, and meshes add
                    // one line per distinct edge. Geometry of any other type is skipped.
                    if (geom is Curve)
                    {
                        AddCurve((Curve)geom);
                        continue;
                    }

                    if (geom is Brep)
                    {
                        var brep = (Brep)geom;
                        Curve[] wire = brep.GetWireframe(1);
                        if (wire != null)
                        {
                            for (int w = 0; w < wire.Length; w++)
                            {
                                AddCurve(wire[w]);
                            }
                        }
                        continue;
                    }

                    if (geom is PolylineCurve)
                    {
                        var pc = (PolylineCurve)geom;
                        Polyline pl;
                        if (pc.TryGetPolyline(out pl))
                        {
                            _lines.Add(pl);
                            _bbox.Union(pc.GetBoundingBox(true));
                        }
                        continue;
                    }

                    if (geom is Mesh)
                    {
                        foreach (var lc in ExtractMeshEdges((Mesh)geom))
                        {
                            AddCurve(lc);
                        }
                        continue;
                    }
                }
            }

            // If nothing gave a usable box, or every point coincides (diagonal below 1e-6), a
            // 2-unit cube around the origin is used instead, so the fit scale stays finite.
            if (!_bbox.IsValid || _bbox.Diagonal.Length < 1e-6)
            {
                _bbox = new BoundingBox(new Point3d(-1, -1, -1), new Point3d(1, 1, 1));
            }

            // Each new definition starts from the default zoom, angles and zero pan.
            _zoom = 1.0;
            _yaw = Math.PI / 6.0;
            _pitch = Math.PI / 10.0;
            _pan = new PointF(0, 0);

            _canvas.Invalidate();
        }

        /// <summary>
        /// Turns one curve into a polyline. Curves with an invalid bounding box are skipped.
        /// </summary>
        private void AddCurve(Curve crv)
        {
            if (crv == null) return;

            BoundingBox cb = crv.GetBoundingBox(true);
            if (!cb.IsValid) return;

            Polyline pl;
            // Curves that are exactly polylines are stored as they are.
            if (crv.TryGetPolyline(out pl))
            {
                _lines.Add(pl);
                _bbox.Union(cb);
                return;
            }

            // Other curves are sampled at 65 equally spaced parameter values, i/64 from T0 to T1
            // inclusive. The bounding box still comes from the curve itself, not from the samples.
            double t0 = crv.Domain.T0;
            double t1 = crv.Domain.T1;

            var pts = new List<Point3d>(65);
            for (int i = 0; i <= 64; i++)
            {
                double t = t0 + (t1 - t0) * (i / 64.0);
                pts.Add(crv.PointAt(t));
            }
            pl = new Polyline(pts);
            _lines.Add(pl);
            _bbox.Union(cb);
        }

        /// <summary>
        /// Each edge shared by two faces appears once in the result, because AddEdge records every
        /// edge it has emitted in the shared key set. An invalid or null mesh yields an empty list.
        /// </summary>
        private IEnumerable<LineCurve> ExtractMeshEdges(Mesh mesh)
        {
            var set = new HashSet<long>();
            var result = new List<LineCurve>();

            if (mesh == null || !mesh.IsValid)
            {
                return result;
            }

            int vcount = mesh.Vertices.Count;
            MeshFaceList faces = mesh.Faces;

            for (int i = 0; i < faces.Count; i++)
            {
                MeshFace f = faces[i];
                // Triangles give three edges and quads four. The last edge wraps back to vertex A
                // to close the face.
                if (f.IsTriangle)
                {
                    AddEdge(f.A, f.B, mesh, vcount, set, result);
                    AddEdge(f.B, f.C, mesh, vcount, set, result);
                    AddEdge(f.C, f.A, mesh, vcount, set, result);
                }
                else if (f.IsQuad)
                {
                    AddEdge(f.A, f.B, mesh, vcount, set, result);
                    AddEdge(f.B, f.C, mesh, vcount, set, result);
                    AddEdge(f.C, f.D, mesh, vcount, set, result);
                    AddEdge(f.D, f.A, mesh, vcount, set, result);
                }
            }
            return result;
        }

        /// <summary>
        /// Edges with a vertex index outside 0 to vcount-1 are ignored.
        /// </summary>
        private static void AddEdge(int ia, int ib, Mesh mesh, int vcount, HashSet<long> set, List<LineCurve> result)
        {
            if (ia < 0 || ib < 0 || ia >= vcount || ib >= vcount)
                return;

            // The indices are ordered so that an edge has one key whichever way it is walked. For
            // example, (5,3) and (3,5) both give (3 << 32) | 5. The uint cast stops a negative
            // value from sign-extending into the high half.
            int a = (ia < ib) ? ia : ib;
            int b = (ia < ib) ? ib : ia;
            long key = ((long)a << 32) | (uint)b;

            if (!set.Add(key)) return;

            Point3f pa = mesh.Vertices[a];
            Point3f pb = mesh.Vertices[b];
            var p0 = new Point3d(pa.X, pa.Y, pa.Z);
            var p1 = new Point3d(pb.X, pb.Y, pb.Z);

            result.Add(new LineCurve(new Line(p0, p1)));
        }

        /// <summary>
        /// W and H are at least 1, so an unlaid-out canvas still paints and the divisions below
        /// never divide by zero.
        /// </summary>
        private void OnCanvasPaint(object? sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle bounds = _canvas.Bounds;
            int W = Math.Max(1, bounds.Width);
            int H = Math.Max(1, bounds.Height);

            g.FillRectangle(Colors.White, 0, 0, W, H);
            g.DrawRectangle(Color.FromArgb(220, 220, 220, 255), 0, 0, W, H);

            if (_lines.Count == 0)
                return;

            Point3d min = _bbox.Min;
            Point3d max = _bbox.Max;
            double xmin = min.X, xmax = max.X;
            double ymin = min.Y, ymax = max.Y;

            // Each extent is floored at 1e-6, so a flat box (for example, all lines at one X) does
            // not divide by zero.
            double dx = Math.Max(1e-6, xmax - xmin);
            double dy = Math.Max(1e-6, ymax - ymin);

            // The box is fitted to 90% of the tighter axis and then multiplied by zoom. For
            // example, a 400×300 canvas and a 100×50 box give min(4, 6) × 0.9 = 3.6 pixels per
            // unit at zoom 1.
            float fitScale = (float)(0.9 * Math.Min(W / dx, H / dy) * _zoom);

            float cx = (float)((xmin + xmax) * 0.5);
            float cy = (float)((ymin + ymax) * 0.5);

            using (var pen = new Pen(Colors.Black, 1))
            {
                foreach (Polyline pl in _lines)
                {
                    if (pl == null || pl.Count < 2) continue;

                    bool hasPrev = false;
                    float lastX = 0, lastY = 0;

                    for (int i = 0; i < pl.Count; i++)
                    {
                        Point3d wp = pl[i];
                        // World X/Y are centred on the box middle, scaled and offset by the pan. Y
                        // is subtracted because screen Y grows downward.
                        float sx = (float)((W * 0.5) + ((wp.X - cx) * fitScale) + _pan.X);
                        float sy = (float)((H * 0.5) - ((wp.Y - cy) * fitScale) + _pan.Y);

                        // Each point after the first is joined to the one before it. Polylines
                        // with fewer than two points were skipped above.
                        if (hasPrev)
                        {
                            g.DrawLine(pen, lastX, lastY, sx, sy);
                        }

                        lastX = sx;
                        lastY = sy;
                        hasPrev = true;
                    }
                }
            }
        }

        /// <summary>
        /// Each wheel event changes zoom by a factor of 1.1 whatever its size, and zoom is kept
        /// between 0.05 and 20.
        /// </summary>
        private void OnCanvasMouseWheel(object? sender, MouseEventArgs e)
        {
            float dy = e.Delta.Height;
            if (dy > 0f) _zoom *= 1.1;
            else if (dy < 0f) _zoom /= 1.1;

            if (_zoom < 0.05) _zoom = 0.05;
            if (_zoom > 20.0) _zoom = 20.0;

            _canvas.Invalidate();
        }

        private void OnCanvasMouseMove(object? sender, MouseEventArgs e)
        {
            var pos = new Point((int)e.Location.X, (int)e.Location.Y);

            // A left drag adds 0.01 per pixel to _yaw and _pitch, with pitch held between -π/2 and
            // π/2.
            if (_draggingLeft)
            {
                int dx = pos.X - _lastPos.X;
                int dy = pos.Y - _lastPos.Y;

                double scale = 0.01;
                _yaw += dx * scale;
                _pitch += dy * scale;

                if (_pitch < -Math.PI / 2) _pitch = -Math.PI / 2;
                if (_pitch > Math.PI / 2) _pitch = Math.PI / 2;

                _lastPos = pos;
                _canvas.Invalidate();
            }
            else if (_draggingRight)
            {
                // A right drag adds the raw pixel delta to _pan, which OnCanvasPaint adds straight
                // to screen coordinates.
                int dx = pos.X - _lastPos.X;
                int dy = pos.Y - _lastPos.Y;

                _pan = new PointF(_pan.X + dx, _pan.Y + dy);
                _lastPos = pos;
                _canvas.Invalidate();
            }
        }

        private void OnCanvasMouseUp(object? sender, MouseEventArgs e)
        {
            // The flags change only when the event reports exactly that single button.
            if (e.Buttons == MouseButtons.Primary) _draggingLeft = false;
            if (e.Buttons == MouseButtons.Alternate) _draggingRight = false;
        }

        private void OnCanvasMouseDown(object? sender, MouseEventArgs e)
        {
            // The position is recorded on every press, so the first move of a drag measures from
            // where the button went down.
            _lastPos = new Point((int)e.Location.X, (int)e.Location.Y);
            if (e.Buttons == MouseButtons.Primary) _draggingLeft = true;
            if (e.Buttons == MouseButtons.Alternate) _draggingRight = true;
        }
    }
}
