// Plain stand-in for Rhino's API (RhinoCommon), not Rhino: geometry holds only the facts a host or test sets on it.
namespace Rhino.Geometry
{
    /// <summary>Geometry held by a document object.</summary>
    public class GeometryBase { }

    /// <summary>A curve: only whether it is closed and whether it is planar, as set when it is made.</summary>
    public class Curve(bool closed, bool planar) : GeometryBase
    {
        public bool IsClosed => closed;
        public bool IsPlanar() => planar;
    }
}
