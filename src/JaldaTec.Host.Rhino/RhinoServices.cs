using JaldaTec.Contracts;
using JaldaTec.Market;
using Rhino.DocObjects;

namespace JaldaTec.Host.Rhino;

/// <summary>
/// Dịch vụ host cho module, đọc từ tài liệu Rhino đang mở mỗi lần hỏi: loại đối tượng đang chọn
/// (qua <see cref="SelectionKindMap"/>) và những gì tài liệu có.
/// </summary>
public sealed class RhinoServiceHub : IModuleServiceHub, ISelectionContext, IModelCapabilities
{
    private const ObjectType SurfaceTypes = ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion | ObjectType.SubD;

    public ISelectionContext Selection => this;
    public IModelCapabilities Model => this;

    public ModuleSelectionKind Kinds
    {
        get
        {
            var kinds = ModuleSelectionKind.None;
            foreach (var o in global::Rhino.RhinoDoc.ActiveDoc?.Objects.GetSelectedObjects(true, false) ?? [])
                kinds |= SelectionKindMap.FromRhino((uint)o.ObjectType);
            return kinds;
        }
    }

    public bool HasClosedPlanarCurves => global::Rhino.RhinoDoc.ActiveDoc?.Objects.Any(o => o.Geometry is global::Rhino.Geometry.Curve curve && curve.IsClosed && curve.IsPlanar()) ?? false;
    public bool HasSurfaces => global::Rhino.RhinoDoc.ActiveDoc?.Objects.Any(o => (o.ObjectType & SurfaceTypes) != 0) ?? false;
    public string? DocumentPath => global::Rhino.RhinoDoc.ActiveDoc?.Path;
}

/// <summary>Dữ liệu chuỗi của module gắn vào thuộc tính đối tượng Rhino (user string).</summary>
public sealed class ModuleObjectData : IModuleObjectData
{
    public static ModuleObjectData Instance { get; } = new();

    public string? Read(object attributes, string key) => (attributes as ObjectAttributes)?.GetUserString(key);

    public void Write(object attributes, string key, string value) => (attributes as ObjectAttributes)?.SetUserString(key, value);

    public void Remove(object attributes, string key) => (attributes as ObjectAttributes)?.SetUserString(key, null);
}
