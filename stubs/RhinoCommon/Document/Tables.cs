// Stand-in for RhinoCommon's Rhino.DocObjects.Tables: the document's object, layer, block
// definition, dimension style, hatch pattern, string and view tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _list = new List<RhinoObject>();
        readonly Dictionary<Guid, RhinoObject> _byId = new Dictionary<Guid, RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public IEnumerator<RhinoObject> GetEnumerator() => _list.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Every Add stores a copy of the geometry and of the attributes, as Rhino does.
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes = null) => AddObject(geometry?.Duplicate(), attributes, Guid.Empty);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes = null) => Add(curve, attributes);
        public Guid AddLine(Line line, ObjectAttributes attributes = null) => AddObject(new LineCurve(line), attributes, Guid.Empty);
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes = null) => AddObject(new PolylineCurve(points), attributes, Guid.Empty);
        public Guid AddPointCloud(PointCloud cloud, ObjectAttributes attributes = null) => Add(cloud, attributes);
        public Guid AddText(TextEntity text, ObjectAttributes attributes = null) => Add(text, attributes);
        public Guid AddHatch(Hatch hatch, ObjectAttributes attributes = null) => Add(hatch, attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes = null) => Add(brep, attributes);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes = null)
        {
            var def = _doc.InstanceDefinitions[instanceDefinitionIndex];
            if (def == null || def.IsDeleted) return Guid.Empty;
            return AddObject(new InstanceReferenceGeometry(def.Id, instanceXform), attributes, Guid.Empty);
        }

        internal Guid AddObject(GeometryBase g, ObjectAttributes attributes, Guid id)
        {
            // Invalid geometry is refused.
            if (g == null || !g.IsValid) return Guid.Empty;
            if (id == Guid.Empty || _byId.ContainsKey(id)) id = Guid.NewGuid();
            var obj = RhinoObject.Create(_doc, g, attributes, id);
            _list.Add(obj);
            _byId[id] = obj;
            return id;
        }

        public RhinoObject Find(Guid id) => FindId(id);
        public RhinoObject FindId(Guid id) => _byId.TryGetValue(id, out var o) ? o : null;
        public RhinoObject[] FindByLayer(Layer layer) => layer == null ? new RhinoObject[0] : _list.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => _list.Where(o => (o.ObjectType & typeFilter) != 0).ToList();

        public bool Delete(RhinoObject obj, bool quiet) => Delete(obj, quiet, false);
        /// <summary>
        /// Neither quiet nor ignoreModes has any effect here, so locked or hidden objects, and
        /// objects on locked or hidden layers, are deleted like any other, whereas Rhino leaves
        /// those in place unless ignoreModes is true.
        /// </summary>
        public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
        {
            if (obj == null || FindId(obj.Id) != obj) return false;
            _list.Remove(obj);
            _byId.Remove(obj.Id);
            obj.Select(false);
            obj.IsDeleted = true;
            return true;
        }
        public bool Delete(Guid id, bool quiet) => Delete(FindId(id), quiet);

        // The object keeps its id and attributes and gets (a copy of) the new geometry; its type
        // follows the geometry.
        public bool Replace(Guid objectId, GeometryBase geometry)
        {
            var old = FindId(objectId);
            if (old == null || geometry == null) return false;
            var obj = RhinoObject.Create(_doc, geometry.Duplicate(), old.Attributes, objectId);
            _list[_list.IndexOf(old)] = obj;
            _byId[objectId] = obj;
            old.IsDeleted = true;
            return true;
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null || FindId(obj.Id) != obj) return false;
            obj.Attributes = newAttributes;
            return true;
        }
        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(FindId(objectId), newAttributes, quiet);

        // There is no renderer here: the mapping is only checked, not stored.
        public bool ModifyTextureMapping(ObjRef objref, int channel, TextureMapping mapping) => objref?.Object() != null && mapping != null;

        public bool Select(Guid objectId) => Select(objectId, true);
        public bool Select(Guid objectId, bool select) => FindId(objectId)?.Select(select) == 1;
        public bool Select(ObjRef objref, bool select) => Select(objref?.ObjectId ?? Guid.Empty, select);
        public int UnselectAll()
        {
            int n = 0;
            foreach (var o in _list) if (o.IsSelected(false) != 0) { o.Select(false); n++; }
            return n;
        }
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        readonly List<Layer> _list = new List<Layer>();
        internal LayerTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _list.Count;
        public Layer this[int index] => index >= 0 && index < _list.Count ? _list[index] : null;
        // Enumeration skips deleted layers; Count and the indexer keep them so indices stay stable.
        public IEnumerator<Layer> GetEnumerator() => _list.Where(l => !l.IsDeleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int CurrentLayerIndex { get; set; }
        public Layer CurrentLayer => this[CurrentLayerIndex];

        // Adds a copy of the layer's settings; returns its index, or -1 for an empty name, a name
        // holding "::" or an unknown parent.
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name) || layer.Name.Contains("::")) return -1;
            if (layer.ParentLayerId != Guid.Empty && FindId(layer.ParentLayerId) == null) return -1;
            var l = new Layer { Table = this, Index = _list.Count };
            l.CopySettingsFrom(layer);
            l.Id = layer.Id != Guid.Empty && _list.All(x => x.Id != layer.Id) ? layer.Id : Guid.NewGuid();
            _list.Add(l);
            return l.Index;
        }
        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        public Layer FindId(Guid id) => id == Guid.Empty ? null : _list.FirstOrDefault(l => !l.IsDeleted && l.Id == id);
        public Layer FindName(string layerName) => FindName(layerName, 0);
        // The first layer of that name whose index is startIndex or more (names ignore case).
        public Layer FindName(string layerName, int startIndex) =>
            _list.Skip(Math.Max(0, startIndex)).FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var l = _list.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return l?.Index ?? notFoundReturnValue;
        }

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var l = this[layerIndex];
            if (l == null || l.IsDeleted || newSettings == null || string.IsNullOrWhiteSpace(newSettings.Name)) return false;
            if (!ReferenceEquals(l, newSettings)) l.CopySettingsFrom(newSettings);
            return true;
        }

        // Deletes the layer and its sub-layers; fails if any of them is current or holds objects.
        public bool Delete(Layer layer, bool quiet = true)
        {
            var l = layer == null ? null : this[layer.Index];
            if (l == null || l.IsDeleted) return false;
            var all = new List<Layer> { l };
            for (int i = 0; i < all.Count; i++) all.AddRange(_list.Where(c => !c.IsDeleted && c.ParentLayerId == all[i].Id));
            if (all.Any(x => x.Index == CurrentLayerIndex || _doc.Objects.FindByLayer(x).Length > 0)) return false;
            foreach (var x in all) x.IsDeleted = true;
            return true;
        }

        // Puts an object's unset or invalid layer on the current layer.
        internal void Resolve(ObjectAttributes a)
        {
            var l = this[a.LayerIndex];
            if (l == null || l.IsDeleted) a.LayerIndex = CurrentLayerIndex;
        }

        // Finds or makes every level of a full path; returns the deepest index.
        internal int Ensure(string fullPath)
        {
            int found = FindByFullPath(fullPath, -1);
            if (found >= 0) return found;
            int cut = fullPath.LastIndexOf("::", StringComparison.Ordinal);
            var parent = cut < 0 ? Guid.Empty : this[Ensure(fullPath.Substring(0, cut))].Id;
            return Add(new Layer { Name = cut < 0 ? fullPath : fullPath.Substring(cut + 2), ParentLayerId = parent });
        }
    }

    public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly List<InstanceDefinition> _list = new List<InstanceDefinition>();
        internal InstanceDefinitionTable() { }

        public InstanceDefinition this[int index] => index >= 0 && index < _list.Count ? _list[index] : null;
        public IEnumerator<InstanceDefinition> GetEnumerator() => _list.Where(d => !d.IsDeleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public InstanceDefinition Find(string instanceDefinitionName) =>
            _list.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));
        public InstanceDefinition FindId(Guid id) => _list.FirstOrDefault(d => !d.IsDeleted && d.Id == id);

        // Adds an empty definition (the document file fills in its objects); returns the new index,
        // or -1 for an empty or taken name.
        internal int Add(string name, string description)
        {
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) return -1;
            _list.Add(new InstanceDefinition { Name = name, Description = description ?? "", Id = Guid.NewGuid(), Index = _list.Count });
            return _list.Count - 1;
        }
    }

    // A table of named components (dimension styles, hatch patterns); names ignore case.
    public abstract class NamedTable<T> : IEnumerable<T> where T : ModelComponent, new()
    {
        readonly List<T> _list = new List<T>();
        internal NamedTable() { }
        public int Count => _list.Count;
        public T this[int index] => index >= 0 && index < _list.Count ? _list[index] : null;
        public IEnumerator<T> GetEnumerator() => _list.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public T FindId(Guid id) => _list.FirstOrDefault(d => d.Id == id);
        public T FindName(string name) => _list.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        internal int Add(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || FindName(name) != null) return -1;
            _list.Add(new T { Name = name, Id = Guid.NewGuid(), Index = _list.Count });
            return _list.Count - 1;
        }
    }

    /// <summary>
    /// Unlike Rhino, where the current dimension style can be changed with SetCurrent, this stub
    /// has no way to change it, so Current stays the first style added.
    /// </summary>
    public sealed class DimStyleTable : NamedTable<DimensionStyle>
    {
        internal DimStyleTable() { }
        // The first style is the current one.
        public DimensionStyle Current => this[0];
    }

    public sealed class HatchPatternTable : NamedTable<HatchPattern>
    {
        internal HatchPatternTable() { }
        public int CurrentHatchPatternIndex { get; set; }
    }

    // The document's user text (key/value strings), in the order the keys were first set.
    public sealed class StringTable
    {
        readonly List<KeyValuePair<string, string>> _list = new List<KeyValuePair<string, string>>();
        internal StringTable() { }
        public int Count => _list.Count;
        internal string GetKey(int i) => _list[i].Key;
        internal string GetValue(int i) => _list[i].Value;
        public string GetValue(string key) { int i = IndexOf(key); return i < 0 ? null : _list[i].Value; }
        public string SetString(string key, string value)
        {
            int i = IndexOf(key);
            string old = i < 0 ? null : _list[i].Value;
            if (value == null) { if (i >= 0) _list.RemoveAt(i); }
            else if (i >= 0) _list[i] = new KeyValuePair<string, string>(key, value);
            else _list.Add(new KeyValuePair<string, string>(key, value));
            return old;
        }
        int IndexOf(string key) => _list.FindIndex(p => p.Key == key);
    }

    public sealed class ViewTable
    {
        internal ViewTable() { }
        public bool RedrawEnabled { get; set; } = true;
        // Runs the enabled display conduits and the DrawForeground handlers with a pipeline that
        // draws nothing.
        public void Redraw()
        {
            if (RedrawEnabled) DisplayPipeline.RunDraw();
        }
    }
}
