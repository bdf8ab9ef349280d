namespace JaldaTec.Contracts;

/// <summary>Môi trường host trao cho module; dịch vụ lấy qua <see cref="IServiceProvider.GetService"/>.</summary>
public interface IModuleContext : IServiceProvider, IDisposable
{
    string Platform { get; }
    object? Application { get; }
    object? ActiveModel { get; }
    /// <summary>
    /// May be null. ModuleServices then asks the context itself for services.
    /// </summary>
    IServiceProvider? Services { get; }
}

/// <summary>Loại tài liệu đang mở (model / layout).</summary>
public interface IDocumentEnvironmentContext
{
    ModuleDocumentScope ActiveDocument { get; }
}

/// <summary>Một module: chạy với context, trả kết quả.</summary>
public interface IModuleTool
{
    ModuleResult Run(IModuleContext context);

    /// <summary>Tên lệnh Rhino (RI…); null = không có lệnh.</summary>
    string? CommandName => null;
    /// <summary>
    /// These default members apply to any module that does not override them: it runs in every
    /// document type and needs nothing from the model.
    /// </summary>
    ModuleDocumentScope SupportedDocuments => ModuleDocumentScope.Any;
    ModuleModelRequirement RequiredModel => ModuleModelRequirement.None;
}

/// <summary>Module có nhiều lệnh, chạy theo id.</summary>
public interface IMultiCommandModule : IModuleTool
{
    string? TabName => null;
    IReadOnlyList<ModuleCommand> GetCommands(IModuleContext context);
    ModuleResult RunCommand(string commandId, IModuleContext context);
}

/// <summary>Module có giao diện riêng trong bảng JaldaTec (nội dung là FrameworkElement của WPF).</summary>
public interface IPanelModule : IModuleTool
{
    string? PanelTabName { get; }
    object? CreatePanel(IModuleContext context);
}

/// <summary>Module cần chọn đối tượng trước.</summary>
public interface ISelectionScopedModule : IModuleTool
{
    ModuleSelectionKind RequiredSelection { get; }
}

/// <summary>Một lệnh của module nhiều lệnh.</summary>
public sealed class ModuleCommand
{
    /// <summary>
    /// Id defaults to an empty string, never null, so hosts can compare it without a null check.
    /// </summary>
    public string Id { get; set; } = "";
    public string? Label { get; set; }
    public string? Tooltip { get; set; }
    public string? Group { get; set; }
    public string? CommandName { get; set; }
    public ModuleDocumentScope SupportedDocuments { get; set; } = ModuleDocumentScope.Any;
    public ModuleSelectionKind RequiredSelection { get; set; }
    public ModuleModelRequirement RequiredModel { get; set; }
    public byte[]? IconPng { get; set; }
}

/// <summary>Kết quả một lần chạy module.</summary>
public sealed class ModuleResult
{
    private ModuleResult(bool success, bool canceled, string? message)
    {
        Success = success;
        IsCanceled = canceled;
        Message = message;
    }

    /// <summary>
    /// Result is built only through the three factories below. Canceled gives Success false with
    /// IsCanceled true, so a caller that checks Success alone treats a cancel as a failure.
    /// </summary>
    public bool Success { get; }
    public bool IsCanceled { get; }
    public string? Message { get; }

    public static ModuleResult Ok(string? message = null) => new(true, false, message);
    /// <summary>
    /// Fail needs a message, while Ok and Canceled may leave it null.
    /// </summary>
    public static ModuleResult Fail(string message) => new(false, false, message);
    public static ModuleResult Canceled(string? message = null) => new(false, true, message);
}
