// Stand-in for RhinoCommon's Rhino.Display: display conduits, the display pipeline and its draw
// event. Nothing is rendered: the pipeline's draw calls do nothing, but a redraw runs every
// enabled conduit and DrawForeground handler so the plug-in's preview code is exercised.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { ControlPoint = 2, ActivePoint = 3 }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display = null) { Display = display ?? new DisplayPipeline(); }
        public DisplayPipeline Display { get; }
    }

    public class DisplayPipeline
    {
        internal DisplayPipeline() { }

        public static event EventHandler<DrawEventArgs> DrawForeground;

        // One redraw: the enabled conduits' PostDrawObjects then DrawForeground, then the static
        // DrawForeground handlers (a handler may remove itself while it runs).
        internal static void RunDraw()
        {
            var pipeline = new DisplayPipeline();
            var e = new DrawEventArgs(pipeline);
            var conduits = DisplayConduit.EnabledConduits();
            foreach (var c in conduits) c.RunPostDrawObjects(e);
            foreach (var c in conduits) c.RunDrawForeground(e);
            DrawForeground?.Invoke(pipeline, e);
        }

        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
        public void DrawCurve(Curve curve, Color color) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
        public void DrawPatternedPolyline(IEnumerable<Point3d> points, Color color, int pattern, int thickness, bool close) { }
        public void DrawPoint(Point3d point, PointStyle style, float radius, Color color) { }
        public void DrawArrow(Line line, Color color, double screenSize, double relativeSize) { }
        public void DrawCircle(Circle circle, Color color, int thickness) { }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { }
        public void DrawMeshWires(Mesh mesh, Color color) { }
        public void DrawDot(TextDot dot, Color fillColor, Color textColor, Color borderColor) { }
        public void DrawPointCloud(PointCloud cloud, float size, Color color) { }
    }

    public class DisplayConduit
    {
        static readonly List<DisplayConduit> enabled = new List<DisplayConduit>();
        bool _enabled;

        protected DisplayConduit() { }

        /// <summary>
        /// Only a setter here; in RhinoCommon, Enabled can also be read back to check whether the
        /// conduit is on.
        /// </summary>
        public bool Enabled
        {
            set
            {
                lock (enabled)
                {
                    if (value && !_enabled) enabled.Add(this);
                    if (!value) enabled.Remove(this);
                }
                _enabled = value;
            }
        }

        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }

        internal static DisplayConduit[] EnabledConduits() { lock (enabled) return enabled.ToArray(); }
        internal void RunPostDrawObjects(DrawEventArgs e) { if (_enabled) PostDrawObjects(e); }
        internal void RunDrawForeground(DrawEventArgs e) { if (_enabled) DrawForeground(e); }
    }
}
