// Plain stand-in for Rhino's API (RhinoCommon), not Rhino: in-memory document objects that a host
// or test creates (kind, a few geometry facts, attributes with user strings, selection) and the tables holding them.
using System.Collections;
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino.DocObjects
{
    /// <summary>Object kinds, with RhinoCommon's bit values.</summary>
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 16, Mesh = 32,
        Light = 256, Annotation = 512, InstanceReference = 4096, TextDot = 8192, Hatch = 65536,
        SubD = 262144, Extrusion = 1073741824, AnyObject = 0xFFFFFFFF,
    }

    /// <summary>An object of a document: its kind, the geometry given to it and the facts set on it.</summary>
    public class RhinoObject
    {
        private bool _selected;

        public RhinoObject(ObjectType objectType) => ObjectType = objectType;

        public Guid Id { get; } = Guid.NewGuid();
        public ObjectType ObjectType { get; }
        public ObjectAttributes Attributes { get; set; } = new();
        /// <summary>The document it was added to; null before.</summary>
        public RhinoDoc? Document { get; internal set; }
        /// <summary>Its geometry, when the host or test gave it one.</summary>
        public Rhino.Geometry.GeometryBase? Geometry { get; init; }

        /// <summary>Selects or deselects; returns 1 when selected afterwards, else 0. Only objects in a document can be selected.</summary>
        public int Select(bool on)
        {
            if (Document is null) return 0;
            if (_selected != on)
            {
                _selected = on;
                Document.OnSelectionChanged(new[] { this }, on);
            }
            return _selected ? 1 : 0;
        }

        /// <summary>1 when selected, else 0 (there are no sub-objects here).</summary>
        public int IsSelected(bool checkSubObjects) => _selected ? 1 : 0;
    }

    /// <summary>Attributes of an object; here only its user strings (key → value).</summary>
    public class ObjectAttributes
    {
        private readonly Dictionary<string, string> _strings = new(StringComparer.Ordinal);

        /// <summary>Sets a user string; a null or empty value deletes the key. False for an empty key.</summary>
        public bool SetUserString(string key, string? value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (string.IsNullOrEmpty(value)) _strings.Remove(key);
            else _strings[key] = value;
            return true;
        }

        public string? GetUserString(string key) => key is not null && _strings.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>Reference to a document object.</summary>
    public class ObjRef
    {
        private readonly RhinoObject _object;

        public ObjRef(RhinoObject rhinoObject) => _object = rhinoObject ?? throw new ArgumentNullException(nameof(rhinoObject));

        public RhinoObject? Object() => _object;
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The objects of a document, in the order they were added.</summary>
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new();

        internal ObjectTable(RhinoDoc doc) => _doc = doc;

        /// <summary>Adds the object to this document and returns its id.</summary>
        public Guid Add(RhinoObject rhinoObject)
        {
            ArgumentNullException.ThrowIfNull(rhinoObject);
            if (rhinoObject.Document is not null) throw new InvalidOperationException("The object already belongs to a document.");
            rhinoObject.Document = _doc;
            _objects.Add(rhinoObject);
            return rhinoObject.Id;
        }

        /// <summary>The selected objects; lights only when asked. There are no grips here.</summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            _objects.Where(o => o.IsSelected(false) != 0 && (includeLights || o.ObjectType != ObjectType.Light)).ToList();

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The views of a document; only which one is active. A test may set a <see cref="RhinoPageView"/>.</summary>
    public sealed class ViewTable
    {
        internal ViewTable() { }

        public RhinoView ActiveView { get; set; } = new RhinoView();

        /// <summary>Nothing is drawn here.</summary>
        public void Redraw() { }
    }
}
