// Stand-in for RhinoCommon's Rhino.DocObjects: document objects and their typed subclasses,
// object attributes (layer, name, colour, user strings), layers, block definitions, dimension
// styles, hatch patterns, the ObjectType filter and ObjRef.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, PointSet = 2, Curve = 4, Brep = 0x10,
        Annotation = 0x200, InstanceReference = 0x1000,
        TextDot = 0x2000, Hatch = 0x10000,
        // The texts among annotations; the only annotation objects here are texts.
        AnnotationText = Annotation,
        AnyObject = 0xFFFFFFFF
    }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1 }

    public class ObjectAttributes
    {
        NameValueCollection _user = new NameValueCollection(StringComparer.Ordinal);
        // -1 = not set: the object goes to the current layer when added.
        public int LayerIndex { get; set; } = -1;
        public string Name { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (string.IsNullOrEmpty(value)) _user.Remove(key); else _user.Set(key, value);
            return true;
        }
        public string GetUserString(string key) => key == null ? null : _user[key];
        public NameValueCollection GetUserStrings() => new NameValueCollection(_user);

        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a._user = new NameValueCollection(_user);
            return a;
        }
    }

    public class RhinoObject
    {
        ObjectAttributes _attr = new ObjectAttributes();
        bool _selected;

        internal RhinoObject(GeometryBase geometry) { Stored = geometry; }

        public Guid Id { get; internal set; }
        public RhinoDoc Document { get; internal set; }
        internal GeometryBase Stored;
        GeometryBase _edited;
        // As in Rhino, the geometry handed out is a copy: edits reach the document only through CommitChanges.
        public GeometryBase Geometry => _edited = Stored?.Duplicate();
        // Stores a copy; an unset or invalid layer is put on the document's current layer.
        public ObjectAttributes Attributes
        {
            get => _attr;
            set { _attr = value?.Duplicate() ?? new ObjectAttributes(); Document?.Layers.Resolve(_attr); }
        }
        public bool IsDeleted { get; internal set; }
        public string Name => _attr.Name;
        public ObjectType ObjectType => TypeOf(Stored);

        public GeometryBase DuplicateGeometry() => Stored?.Duplicate();

        // Stores the geometry last handed out; changes to the live Attributes are stored already. It
        // checks that the object still belongs to a document and resolves an unset layer.
        public bool CommitChanges()
        {
            if (IsDeleted || Document == null) return false;
            if (_edited != null) Stored = _edited;
            Document.Layers.Resolve(_attr);
            return true;
        }

        public int Select(bool on) { if (IsDeleted) return 0; _selected = on; return 1; }
        public int IsSelected(bool checkSubObjects) => _selected && !IsDeleted ? 2 : 0;

        internal static ObjectType TypeOf(GeometryBase g)
        {
            switch (g)
            {
                case Curve _: return ObjectType.Curve;
                case Brep _: return ObjectType.Brep;
                case PointCloud _: return ObjectType.PointSet;
                case TextEntity _: return ObjectType.Annotation;
                case TextDot _: return ObjectType.TextDot;
                case Hatch _: return ObjectType.Hatch;
                case InstanceReferenceGeometry _: return ObjectType.InstanceReference;
                default: return ObjectType.None;
            }
        }

        // Makes the typed document object for a piece of geometry (taken as it is), with a copy of
        // the attributes.
        internal static RhinoObject Create(RhinoDoc doc, GeometryBase g, ObjectAttributes a, Guid id)
        {
            RhinoObject obj;
            switch (g)
            {
                case Curve _: obj = new CurveObject(g); break;
                case Brep _: obj = new BrepObject(g); break;
                case TextEntity _: obj = new TextObject(g); break;
                case TextDot _: obj = new TextDotObject(g); break;
                case InstanceReferenceGeometry _: obj = new InstanceObject(g); break;
                default: obj = new RhinoObject(g); break;
            }
            obj.Id = id; obj.Document = doc; obj.Attributes = a;
            return obj;
        }
    }

    public class CurveObject : RhinoObject
    {
        internal CurveObject(GeometryBase g) : base(g) { }
        public Curve CurveGeometry => Geometry as Curve;
    }

    public class BrepObject : RhinoObject
    {
        internal BrepObject(GeometryBase g) : base(g) { }
        public Brep BrepGeometry => Geometry as Brep;
    }

    public class TextObject : RhinoObject
    {
        internal TextObject(GeometryBase g) : base(g) { }
        public TextEntity TextGeometry => Geometry as TextEntity;
    }

    public class TextDotObject : RhinoObject
    {
        internal TextDotObject(GeometryBase g) : base(g) { }
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(GeometryBase g) : base(g) { }
        InstanceReferenceGeometry Ref => (InstanceReferenceGeometry)Stored;
        public Transform InstanceXform => Ref.Xform;
        public InstanceDefinition InstanceDefinition
        {
            get
            {
                var doc = Document ?? RhinoDoc.ActiveDoc;
                return doc?.InstanceDefinitions.FindId(Ref.ParentIdefId);
            }
        }
    }

    public class Layer
    {
        internal Tables.LayerTable Table;
        public string Name { get; set; }
        public Guid Id { get; internal set; }
        public int Index { get; internal set; } = -1;
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsDeleted { get; internal set; }
        public double PlotWeight { get; set; }
        public int LinetypeIndex { get; set; } = -1;
        public int RenderMaterialIndex { get; set; } = -1;

        public string FullPath
        {
            get
            {
                var parent = ParentLayerId == Guid.Empty ? null : Table?.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }

        // The settings a table copies in Add and Modify.
        internal void CopySettingsFrom(Layer l)
        {
            Name = l.Name; ParentLayerId = l.ParentLayerId; Color = l.Color; IsVisible = l.IsVisible;
            IsLocked = l.IsLocked; PlotWeight = l.PlotWeight; LinetypeIndex = l.LinetypeIndex;
            RenderMaterialIndex = l.RenderMaterialIndex;
        }
    }

    public class InstanceDefinition
    {
        internal readonly List<RhinoObject> Objects = new List<RhinoObject>();
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public Guid Id { get; internal set; }
        public int Index { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public bool IsReference => false;
        public RhinoObject[] GetObjects() => Objects.ToArray();
    }

    // What dimension styles and hatch patterns share: a name, an id and an index in their table.
    public abstract class ModelComponent
    {
        public string Name { get; set; }
        public Guid Id { get; internal set; }
        public int Index { get; internal set; }
    }

    public class DimensionStyle : ModelComponent { }

    public class HatchPattern : ModelComponent { }

    // A reference to a document object, resolved again by id on each call.
    public class ObjRef
    {
        readonly RhinoDoc _doc;

        public ObjRef(RhinoDoc doc, Guid id) { _doc = doc; ObjectId = id; }

        public Guid ObjectId { get; }

        public RhinoObject Object() => (_doc ?? RhinoDoc.ActiveDoc)?.Objects.FindId(ObjectId);
        public GeometryBase Geometry() => Object()?.Geometry;
        public Curve Curve() => Geometry() as Curve;
        public Hatch Hatch() => Geometry() as Hatch;
    }
}
