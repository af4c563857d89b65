// Stand-in for RhinoCommon's Rhino.Geometry.AnnotationBase, TextEntity, TextJustification, TextDot and Hatch.
// A text keeps its plain text; RichText is a minimal RTF document holding that text (non-ASCII characters
// as \uN? escapes, line breaks as \par), and setting either one sets the other. A hatch is a planar region:
// one closed outer polyline with closed hole polylines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Rhino.Geometry
{
    [Flags]
    public enum TextJustification
    {
        Left = 1, Center = 2, Bottom = 65536, Middle = 131072,
        BottomLeft = Bottom | Left, MiddleCenter = Middle | Center,
    }

    public abstract class AnnotationBase : GeometryBase
    {
        string plain = string.Empty;
        public Plane Plane { get; set; } = Plane.WorldXY;
        public Guid DimensionStyleId { get; set; }
        public string PlainText
        {
            get => plain;
            set => plain = value ?? string.Empty;
        }
        /// <summary>RTF holding PlainText; setting it takes the text content of RTF as TextToRtf writes it.</summary>
        public string RichText
        {
            get => TextToRtf(plain);
            set => plain = RtfToText(value);
        }

        internal static string TextToRtf(string text)
        {
            var sb = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0 ");
            foreach (char c in (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n'))
            {
                if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append(@"\par ");
                else if (c == '\t') sb.Append(@"\tab ");
                else if (c > 127) sb.Append(@"\u").Append((short)c).Append('?');
                else sb.Append(c);
            }
            return sb.Append('}').ToString();
        }

        /// <summary>Text content of RTF as TextToRtf writes it: the font table is skipped, \par becomes a line
        /// break, \tab a tab, \uN a character (its fallback character dropped), \\, \{ and \} the character.</summary>
        internal static string RtfToText(string rtf)
        {
            var sb = new StringBuilder();
            var skip = new Stack<bool>(); bool skipping = false, pendingSkip = false, groupStart = false;
            void Put(char ch)
            {
                if (skipping) return;
                if (pendingSkip) pendingSkip = false; else sb.Append(ch);
            }
            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{') { skip.Push(skipping); groupStart = true; continue; }
                bool atStart = groupStart; groupStart = false;
                if (c == '}') { skipping = skip.Count > 0 ? skip.Pop() : false; pendingSkip = false; continue; }
                if (c == '\r' || c == '\n') continue;
                if (c != '\\') { Put(c); continue; }
                if (++i >= rtf.Length) break;
                c = rtf[i];
                if (char.IsLetter(c))
                {
                    int s = i; while (i < rtf.Length && char.IsLetter(rtf[i])) i++;
                    string word = rtf.Substring(s, i - s);
                    int ps = i; if (i < rtf.Length && rtf[i] == '-') i++;
                    while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
                    int? arg = i > ps && int.TryParse(rtf.Substring(ps, i - ps), out int a) ? a : (int?)null;
                    if (!(i < rtf.Length && rtf[i] == ' ')) i--; // a space ends the word and is dropped
                    if (atStart && word == "fonttbl") skipping = true;
                    else if (word == "par") Put('\n');
                    else if (word == "tab") Put('\t');
                    else if (word == "u" && arg.HasValue) { Put((char)(arg.Value < 0 ? arg.Value + 65536 : arg.Value)); if (!skipping) pendingSkip = true; }
                }
                else Put(c);
            }
            return sb.ToString().TrimEnd('\n').Replace("\n", Environment.NewLine);
        }

        public override bool Transform(Transform xform) { var p = Plane; p.Transform(xform); Plane = p; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[] { Plane.Origin });
    }

    public class TextEntity : AnnotationBase
    {
        public TextEntity() { }
        public TextJustification Justification { get; set; } = TextJustification.BottomLeft;
        public override GeometryBase Duplicate() => (TextEntity)MemberwiseClone();
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public override bool Transform(Transform xform) { Point = xform * Point; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[] { Point });
        public override GeometryBase Duplicate() => new TextDot(Text, Point);
    }

    public class Hatch : GeometryBase
    {
        internal List<Point3d> Outer;
        internal List<List<Point3d>> Holes;
        public int PatternIndex { get; set; }
        public double PatternRotation { get; set; }
        public double PatternScale { get; set; } = 1.0;
        internal Hatch(List<Point3d> outer, List<List<Point3d>> holes, int patternIndex, double rotation, double scale)
        {
            Outer = outer.ToList(); Holes = (holes ?? new List<List<Point3d>>()).Select(h => h.ToList()).ToList();
            PatternIndex = patternIndex; PatternRotation = rotation; PatternScale = scale;
        }

        public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
            => Create(new[] { curve }, hatchPatternIndex, rotationRadians, scale, tolerance);
        /// <summary>One hatch per planar region of the closed curves (curves inside an outer curve are its holes);
        /// an empty array when no curve is closed and planar.</summary>
        public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            return Brep.Regions(Brep.ClosedLoops(curves ?? Enumerable.Empty<Curve>()), tolerance).Select(r => new Hatch(r.outer, r.holes, hatchPatternIndex, rotationRadians, scale)).ToArray();
        }

        /// <summary>The outer boundary (outer = true) or the hole boundaries as closed curves.</summary>
        public Curve[] Get3dCurves(bool outer)
            => (outer ? new[] { Outer } : Holes.ToArray()).Select(l => (Curve)new PolylineCurve(l)).ToArray();

        public override bool Transform(Transform xform)
        {
            foreach (var l in new[] { Outer }.Concat(Holes)) for (int i = 0; i < l.Count; i++) l[i] = xform * l[i];
            return true;
        }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Outer);
        public override GeometryBase Duplicate() => new Hatch(Outer, Holes, PatternIndex, PatternRotation, PatternScale);
    }
}
