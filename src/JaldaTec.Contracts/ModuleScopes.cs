namespace JaldaTec.Contracts;

/// <summary>Loại tài liệu Rhino mà module chạy được.</summary>
[Flags]
public enum ModuleDocumentScope
{
    None = 0,
    Model = 1,
    Layout = 2,
    Grasshopper = 4,
    /// <summary>
    /// Any is every document bit together (1 | 2 | 4 = 7). All is only another name for the same
    /// value.
    /// </summary>
    Any = Model | Layout | Grasshopper,
    All = Any,
}

/// <summary>Loại đối tượng phải chọn trước khi chạy; mỗi giá trị một bit.</summary>
[Flags]
public enum ModuleSelectionKind
{
    /// <summary>
    /// Kinds can be combined, e.g. Curve | Surface = 12, to mean either kind is acceptable.
    /// </summary>
    None = 0,
    Point = 1,
    PointCloud = 2,
    Curve = 4,
    Surface = 8,
    Brep = 16,
    Mesh = 32,
    SubD = 64,
    Extrusion = 128,
    Light = 256,
    Block = 512,
    Section = 1024,
    Annotation = 2048,
    Other = 4096,
}

/// <summary>Điều tài liệu phải có trước khi chạy.</summary>
[Flags]
public enum ModuleModelRequirement
{
    None = 0,
    ClosedPlanarCurves = 1,
    Surfaces = 2,
    SavedDocument = 4,
}
