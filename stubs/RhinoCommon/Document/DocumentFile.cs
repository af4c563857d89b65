// Stand-in hook, not part of RhinoCommon: the document file. Real .3dm files cannot be read here, so
// a document is one JSON text (whatever the file's extension), in the plainest form a person can
// write by hand; notes/document-format.md describes it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Runtime
{
    public static class DocumentFile
    {
        // An empty document (layer "Default", dimension style "Default", hatch pattern "Solid"),
        // made the active document.
        public static RhinoDoc New() => RhinoDoc.ActiveDoc = Read(new JObject());

        // Reads a document file and makes it the active document.
        public static RhinoDoc Open(string path)
        {
            var full = Path.GetFullPath(path);
            var doc = Read(JObject.Parse(File.ReadAllText(full)));
            doc.Path = full;
            return RhinoDoc.ActiveDoc = doc;
        }

        public static void Save(RhinoDoc doc, string path)
        {
            var sb = new System.Text.StringBuilder();
            Format(Write(doc), sb, "");
            File.WriteAllText(path, sb.AppendLine().ToString());
        }

        // Indented JSON in which arrays of plain values (points, transform rows, names) stay on one line.
        static void Format(JToken t, System.Text.StringBuilder sb, string indent)
        {
            string inner = indent + "  ";
            if (t is JObject o && o.Count > 0)
            {
                sb.Append("{");
                int i = 0;
                foreach (var p in o.Properties())
                {
                    sb.Append(i++ > 0 ? "," : "").AppendLine().Append(inner).Append(JsonConvert.ToString(p.Name)).Append(": ");
                    Format(p.Value, sb, inner);
                }
                sb.AppendLine().Append(indent).Append("}");
            }
            else if (t is JArray a && a.Count > 0 && a.Any(x => x is JContainer))
            {
                sb.Append("[");
                for (int i = 0; i < a.Count; i++) { sb.Append(i > 0 ? "," : "").AppendLine().Append(inner); Format(a[i], sb, inner); }
                sb.AppendLine().Append(indent).Append("]");
            }
            else if (t is JArray flat) sb.Append("[").Append(string.Join(", ", flat.Select(x => x.ToString(Formatting.None)))).Append("]");
            else sb.Append(t.ToString(Formatting.None));
        }

        // ---- reading ----

        static RhinoDoc Read(JObject j)
        {
            var doc = new RhinoDoc();
            doc.ModelAbsoluteTolerance = (double?)j["tolerance"] ?? 0.01;
            if (j["units"] != null) doc.ModelUnitSystem = (UnitSystem)Enum.Parse(typeof(UnitSystem), (string)j["units"], true);
            foreach (var p in (j["strings"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                doc.Strings.SetString(p.Name, (string)p.Value);

            foreach (var l in j["layers"] ?? new JArray())
            {
                var layer = doc.Layers[doc.Layers.Ensure(l.Type == JTokenType.String ? (string)l : (string)l["path"])];
                if (l.Type != JTokenType.Object) continue;
                if (l["color"] != null) layer.Color = ParseColor(l["color"]);
                layer.IsVisible = (bool?)l["visible"] ?? true;
                layer.IsLocked = (bool?)l["locked"] ?? false;
            }
            // Objects without a layer go on the current layer, "Default" unless named.
            doc.Layers.CurrentLayerIndex = doc.Layers.Ensure((string)j["currentLayer"] ?? "Default");
            foreach (var name in j["dimStyles"] ?? new JArray("Default")) doc.DimStyles.Add((string)name);
            foreach (var name in j["hatchPatterns"] ?? new JArray("Solid")) doc.HatchPatterns.Add((string)name);

            // Definitions first get their names, then their objects, so blocks may nest in any order.
            var blocks = (j["blocks"] ?? new JArray()).ToList();
            foreach (var b in blocks)
                if (doc.InstanceDefinitions.Add((string)b["name"], (string)b["description"]) < 0)
                    throw new InvalidDataException("block without a name or named twice: " + (string)b["name"]);
            foreach (var b in blocks)
            {
                var def = doc.InstanceDefinitions.Find((string)b["name"]);
                foreach (var o in b["objects"] ?? new JArray())
                    def.Objects.Add(RhinoObject.Create(doc, ReadGeometry(doc, o), ReadAttributes(doc, o), Guid.NewGuid()));
            }
            foreach (var o in j["objects"] ?? new JArray())
            {
                var id = o["id"] != null ? Guid.Parse((string)o["id"]) : Guid.Empty;
                doc.Objects.AddObject(ReadGeometry(doc, o), ReadAttributes(doc, o), id);
            }
            return doc;
        }

        static ObjectAttributes ReadAttributes(RhinoDoc doc, JToken o)
        {
            var a = new ObjectAttributes { Name = (string)o["name"] };
            a.LayerIndex = o["layer"] != null ? doc.Layers.Ensure((string)o["layer"]) : doc.Layers.CurrentLayerIndex;
            if (o["color"] != null) { a.ObjectColor = ParseColor(o["color"]); a.ColorSource = ObjectColorSource.ColorFromObject; }
            foreach (var p in (o["userStrings"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                a.SetUserString(p.Name, (string)p.Value);
            return a;
        }

        static GeometryBase ReadGeometry(RhinoDoc doc, JToken o)
        {
            try { return Geometry(doc, o); }
            catch (Exception e) when (!(e is InvalidDataException))
            {
                throw new InvalidDataException($"cannot read object {o.ToString(Formatting.None)}: {e.Message}");
            }
        }

        static GeometryBase Geometry(RhinoDoc doc, JToken o)
        {
            JToken g;
            if ((g = o["curve"]) != null) return Polyline(Points(g["points"]), (bool?)g["closed"] ?? false);
            if ((g = o["pointCloud"]) != null)
            {
                var cloud = new PointCloud();
                var pts = Points(g["points"]);
                var colors = g["colors"]?.Select(ParseColor).ToList();
                for (int i = 0; i < pts.Count; i++)
                    if (colors != null && i < colors.Count) cloud.Add(pts[i], colors[i]); else cloud.Add(pts[i]);
                return cloud;
            }
            if ((g = o["text"]) != null)
            {
                var te = new TextEntity { PlainText = (string)g["text"] ?? "" };
                te.Plane = new Plane(P(g["origin"] ?? new JArray(0, 0, 0)), Vector3d.XAxis, Vector3d.YAxis);
                var style = g["dimStyle"] != null ? doc.DimStyles.FindName((string)g["dimStyle"]) : doc.DimStyles.Current;
                if (style != null) te.DimensionStyleId = style.Id;
                if (g["justification"] != null) te.Justification = (TextJustification)Enum.Parse(typeof(TextJustification), (string)g["justification"], true);
                return te;
            }
            if ((g = o["dot"]) != null) return new TextDot((string)g["text"] ?? "", P(g["point"]));
            if ((g = o["hatch"]) != null)
            {
                var loops = new List<Curve> { Polyline(Points(g["boundary"]), true) };
                loops.AddRange((g["holes"] ?? new JArray()).Select(h => (Curve)Polyline(Points(h), true)));
                var pattern = g["pattern"] != null ? doc.HatchPatterns.FindName((string)g["pattern"]) : doc.HatchPatterns[0];
                var h0 = Hatch.Create(loops, pattern?.Index ?? 0, (double?)g["rotation"] ?? 0, (double?)g["scale"] ?? 1, doc.ModelAbsoluteTolerance);
                if (h0.Length == 0) throw new InvalidDataException("hatch boundary is not a closed planar polygon: " + g.ToString(Formatting.None));
                return h0[0];
            }
            if ((g = o["brep"]) != null)
            {
                var brep = new Brep();
                foreach (var f in g["faces"])
                {
                    if (f.Type == JTokenType.Array) brep.AddFace(Points(f));
                    else brep.AddFace(Points(f["boundary"]), (f["holes"] ?? new JArray()).Select(h => (IEnumerable<Point3d>)Points(h)).ToList());
                }
                return brep;
            }
            if ((g = o["block"]) != null)
            {
                var def = doc.InstanceDefinitions.Find((string)g["name"]) ?? throw new InvalidDataException("unknown block: " + (string)g["name"]);
                var xf = Rhino.Geometry.Transform.Identity;
                if (g["transform"] != null)
                {
                    var v = g["transform"].SelectMany(r => r.Select(x => (double)x)).ToArray();
                    xf = new Rhino.Geometry.Transform
                    {
                        M00 = v[0], M01 = v[1], M02 = v[2], M03 = v[3], M10 = v[4], M11 = v[5], M12 = v[6], M13 = v[7],
                        M20 = v[8], M21 = v[9], M22 = v[10], M23 = v[11], M30 = v[12], M31 = v[13], M32 = v[14], M33 = v[15]
                    };
                }
                else if (g["point"] != null) xf = Rhino.Geometry.Transform.Translation((Vector3d)P(g["point"]));
                return new InstanceReferenceGeometry(def.Id, xf);
            }
            throw new InvalidDataException("object without geometry: " + o.ToString(Formatting.None));
        }

        static PolylineCurve Polyline(List<Point3d> pts, bool closed)
        {
            if (closed && pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) > 0) pts.Add(pts[0]);
            return new PolylineCurve(pts);
        }

        static List<Point3d> Points(JToken t) => t.Select(P).ToList();
        static Point3d P(JToken t) => new Point3d((double)t[0], (double)t[1], t.Count() > 2 ? (double)t[2] : 0);

        static Color ParseColor(JToken t)
        {
            var s = ((string)t).Trim();
            if (!s.StartsWith("#")) return Color.FromName(s);
            var v = uint.Parse(s.Substring(1), NumberStyles.HexNumber);
            return s.Length == 7 ? Color.FromArgb(255, Color.FromArgb((int)v)) : Color.FromArgb((int)v);
        }

        // ---- writing ----

        static JObject Write(RhinoDoc doc)
        {
            var j = new JObject { ["tolerance"] = doc.ModelAbsoluteTolerance, ["units"] = doc.ModelUnitSystem.ToString() };
            if (doc.Strings.Count > 0)
            {
                var s = new JObject();
                for (int i = 0; i < doc.Strings.Count; i++) s[doc.Strings.GetKey(i)] = doc.Strings.GetValue(i);
                j["strings"] = s;
            }
            j["layers"] = new JArray(doc.Layers.Select(l =>
            {
                var o = new JObject { ["path"] = l.FullPath };
                if (l.Color.ToArgb() != Color.Black.ToArgb()) o["color"] = ColorText(l.Color);
                if (!l.IsVisible) o["visible"] = false;
                if (l.IsLocked) o["locked"] = true;
                return o.Count == 1 ? (JToken)l.FullPath : o;
            }));
            if (doc.Layers.CurrentLayer != null) j["currentLayer"] = doc.Layers.CurrentLayer.FullPath;
            j["dimStyles"] = new JArray(doc.DimStyles.Select(d => d.Name));
            j["hatchPatterns"] = new JArray(doc.HatchPatterns.Select(p => p.Name));
            var blocks = new JArray();
            foreach (var d in doc.InstanceDefinitions)
            {
                var b = new JObject { ["name"] = d.Name };
                if (!string.IsNullOrEmpty(d.Description)) b["description"] = d.Description;
                b["objects"] = new JArray(d.GetObjects().Select(o => WriteObject(doc, o, false)).Where(o => o != null));
                blocks.Add(b);
            }
            if (blocks.Count > 0) j["blocks"] = blocks;
            j["objects"] = new JArray(doc.Objects.Select(o => WriteObject(doc, o, true)).Where(o => o != null));
            return j;
        }

        static JObject WriteObject(RhinoDoc doc, RhinoObject obj, bool withId)
        {
            var geometry = WriteGeometry(doc, obj.Stored);
            if (geometry == null) return null;
            var a = obj.Attributes;
            var o = new JObject();
            if (withId) o["id"] = obj.Id.ToString();
            o["layer"] = doc.Layers[a.LayerIndex]?.FullPath;
            if (!string.IsNullOrEmpty(a.Name)) o["name"] = a.Name;
            if (a.ColorSource == ObjectColorSource.ColorFromObject) o["color"] = ColorText(a.ObjectColor);
            var user = a.GetUserStrings();
            if (user.Count > 0) o["userStrings"] = new JObject(user.AllKeys.Select(k => new JProperty(k, user[k])));
            o[geometry.Value.key] = geometry.Value.value;
            return o;
        }

        // The geometry as its key and value; null for geometry the file cannot hold (meshes).
        static (string key, JToken value)? WriteGeometry(RhinoDoc doc, GeometryBase g)
        {
            switch (g)
            {
                case Curve c:
                    {
                        var o = new JObject { ["points"] = PointsJ(Open(c)) };
                        if (c.IsClosed) o["closed"] = true;
                        return ("curve", o);
                    }
                case PointCloud pc:
                    {
                        var o = new JObject { ["points"] = PointsJ(pc.GetPoints()) };
                        if (pc.ContainsColors) o["colors"] = new JArray(pc.GetColors().Select(ColorText));
                        return ("pointCloud", o);
                    }
                case TextEntity te:
                    {
                        var o = new JObject { ["text"] = te.PlainText, ["origin"] = PJ(te.Plane.Origin) };
                        var style = doc.DimStyles.FindId(te.DimensionStyleId);
                        if (style != null) o["dimStyle"] = style.Name;
                        o["justification"] = te.Justification.ToString();
                        return ("text", o);
                    }
                case TextDot d: return ("dot", new JObject { ["text"] = d.Text, ["point"] = PJ(d.Point) });
                case Hatch h:
                    {
                        var o = new JObject { ["boundary"] = PointsJ(Open(h.Get3dCurves(true)[0])) };
                        var holes = h.Get3dCurves(false);
                        if (holes.Length > 0) o["holes"] = new JArray(holes.Select(c => PointsJ(Open(c))));
                        o["pattern"] = doc.HatchPatterns[h.PatternIndex]?.Name;
                        if (h.PatternRotation != 0) o["rotation"] = h.PatternRotation;
                        if (h.PatternScale != 1) o["scale"] = h.PatternScale;
                        return ("hatch", o);
                    }
                case Brep b:
                    {
                        var faces = new JArray();
                        foreach (var f in b.Faces)
                        {
                            var loops = f.Loops.Select(l => PointsJ(Open(l.To3dCurve()))).ToList();
                            if (loops.Count == 1) faces.Add(loops[0]);
                            else faces.Add(new JObject { ["boundary"] = loops[0], ["holes"] = new JArray(loops.Skip(1)) });
                        }
                        return ("brep", new JObject { ["faces"] = faces });
                    }
                case InstanceReferenceGeometry r:
                    {
                        var def = doc.InstanceDefinitions.FindId(r.ParentIdefId);
                        if (def == null) return null;
                        var x = r.Xform;
                        var rows = new JArray(Nums(x.M00, x.M01, x.M02, x.M03), Nums(x.M10, x.M11, x.M12, x.M13),
                            Nums(x.M20, x.M21, x.M22, x.M23), Nums(x.M30, x.M31, x.M32, x.M33));
                        return ("block", new JObject { ["name"] = def.Name, ["transform"] = rows });
                    }
                default: return null;
            }
        }

        // A curve's points without the closing one.
        static List<Point3d> Open(Curve c) { var p = c.Points.ToList(); if (c.IsClosed) p.RemoveAt(p.Count - 1); return p; }
        static JArray PointsJ(IEnumerable<Point3d> pts) => new JArray(pts.Select(PJ));
        static JArray PJ(Point3d p) => Nums(p.X, p.Y, p.Z);
        // Whole numbers are written without a fraction.
        static JArray Nums(params double[] v) => new JArray(v.Select(x => Math.Abs(x) < 1e15 && x == Math.Floor(x) ? new JValue((long)x) : new JValue(x)));
        static string ColorText(Color c) => c.A == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}
