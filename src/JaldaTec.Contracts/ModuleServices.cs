namespace JaldaTec.Contracts;

/// <summary>Các loại đối tượng đang chọn trong tài liệu.</summary>
public interface ISelectionContext
{
    ModuleSelectionKind Kinds { get; }
}

/// <summary>Những gì tài liệu đang có.</summary>
public interface IModelCapabilities
{
    bool HasClosedPlanarCurves { get; }
    bool HasSurfaces { get; }
    string? DocumentPath { get; }
}

/// <summary>Dịch vụ của host: selection và khả năng của tài liệu.</summary>
public interface IModuleServiceHub
{
    ISelectionContext Selection { get; }
    IModelCapabilities Model { get; }
}

/// <summary>Dữ liệu chuỗi gắn vào thuộc tính đối tượng.</summary>
public interface IModuleObjectData
{
    string? Read(object attributes, string key);
    void Write(object attributes, string key, string value);
    void Remove(object attributes, string key);
}

/// <summary>Gói dữ liệu tải từ máy chủ (thư viện, mẫu…).</summary>
public interface IModulePayload
{
    bool IsReady(string payloadId);
    PayloadResult Ensure(string payloadId, IProgress<double>? progress, CancellationToken cancel);
    PayloadResult EnsurePinned(string payloadId, string version, string expectedSha256,
        IProgress<double>? progress, CancellationToken cancel);
}

/// <summary>Kết quả chuẩn bị gói: thư mục đã giải nén, hoặc lỗi.</summary>
public sealed class PayloadResult
{
    private PayloadResult(string? directory, string? error)
    {
        Directory = directory;
        Error = error;
    }

    /// <summary>
    /// Success depends only on Error, never on Directory.
    /// </summary>
    public bool Success => Error is null;
    public string? Directory { get; }
    public string? Error { get; }

    public static PayloadResult Ready(string directory) => new(directory, null);
    public static PayloadResult Failed(string message) => new(null, message);
}

/// <summary>Lấy dịch vụ của host qua context; không có host thì rỗng.</summary>
public static class ModuleServices
{
    /// <summary>
    /// Returned when no hub is found, so callers never get null. It reports nothing selected, no
    /// closed planar curves, no surfaces and no saved path.
    /// </summary>
    private sealed class Empty : ISelectionContext, IModelCapabilities
    {
        public static readonly Empty Instance = new();
        public ModuleSelectionKind Kinds => ModuleSelectionKind.None;
        public bool HasClosedPlanarCurves => false;
        public bool HasSurfaces => false;
        public string? DocumentPath => null;
    }

    /// <summary>
    /// Prefers context.Services and falls back to the context itself. A null context, or a provider
    /// without the hub, yields null, and the accessors below then use Empty.
    /// </summary>
    private static IModuleServiceHub? Hub(IModuleContext context) =>
        (context?.Services ?? context)?.GetService(typeof(IModuleServiceHub)) as IModuleServiceHub;

    public static ISelectionContext Selection(IModuleContext context) => Hub(context)?.Selection ?? Empty.Instance;
    public static IModelCapabilities Model(IModuleContext context) => Hub(context)?.Model ?? Empty.Instance;
}
