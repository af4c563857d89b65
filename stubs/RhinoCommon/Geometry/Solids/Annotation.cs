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
        /// <summary>RTF holding PlainText; setting RTF ("{\rtf...") takes its text content, a non-RTF string is plain text.</summary>
        public string RichText
        {
            get => TextToRtf(plain);
            set => plain = IsRtf(value) ? RtfToText(value) : value ?? string.Empty;
        }

        static bool IsRtf(string s) => s != null && s.TrimStart().StartsWith(@"{\rtf", StringComparison.Ordinal);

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

        /// <summary>Text content of an RTF document: destinations ({\fonttbl..}, {\*..} and the like) are
        /// skipped, \par and \line become line breaks, \uN and \'hh become characters.</summary>
        internal static string RtfToText(string rtf)
        {
            var sb = new StringBuilder();
            var skip = new Stack<bool>(); bool skipping = false; int uc = 1, pendingSkip = 0; bool groupStart = false;
            var dests = new HashSet<string> { "fonttbl", "colortbl", "stylesheet", "info", "pict", "header", "footer", "listtable", "listoverridetable", "generator" };
            void Put(string s)
            {
                if (skipping) return;
                foreach (char ch in s) { if (pendingSkip > 0) { pendingSkip--; continue; } sb.Append(ch); }
            }
            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{') { skip.Push(skipping); groupStart = true; continue; }
                bool atStart = groupStart; groupStart = false;
                if (c == '}') { skipping = skip.Count > 0 ? skip.Pop() : false; pendingSkip = 0; continue; }
                if (c == '\r' || c == '\n') continue;
                if (c != '\\') { Put(c.ToString()); continue; }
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
                    if (atStart && dests.Contains(word)) skipping = true;
                    else if (word == "par" || word == "line") Put("\n");
                    else if (word == "tab") Put("\t");
                    else if (word == "uc" && arg.HasValue) uc = arg.Value;
                    else if (word == "u" && arg.HasValue) { Put(((char)(arg.Value < 0 ? arg.Value + 65536 : arg.Value)).ToString()); if (!skipping) pendingSkip = uc; }
                }
                else if (c == '\'' && i + 2 < rtf.Length)
                {
                    int code = Convert.ToInt32(rtf.Substring(i + 1, 2), 16); i += 2;
                    if (pendingSkip > 0) pendingSkip--; else Put(Encoding.GetEncoding(1252).GetString(new[] { (byte)code }));
                }
                else if (c == '*') skipping = true;
                else if (c == '~') Put("\u00A0");
                else if (c == '\r' || c == '\n') Put("\n");
                else if (c == '\\' || c == '{' || c == '}') Put(c.ToString());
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
