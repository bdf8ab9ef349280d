using JaldaTec.Contracts;

namespace JaldaTec.Tools.Sample;

// Test data for the loader and the host: one tool per DLL (see the csproj files).

#if SAMPLE_HELLO
/// <summary>JaldaTec.Tools.SampleHello.dll: a single-command tool that times its run.</summary>
public sealed class HelloTool : IModuleTool
{
    public string? CommandName => "RISampleHello";
    public ModuleResult Run(IModuleContext context)
    {
        using (JaldaTec.Kernel.Diagnostics.Perf.Scope("sample.hello"))
            return ModuleResult.Ok("Hello " + context.Platform);
    }
}
#elif SAMPLE_PICK
/// <summary>JaldaTec.Tools.SamplePick.dll: a tool that needs curves selected, in model documents.</summary>
public sealed class PickTool : ISelectionScopedModule
{
    public string? CommandName => "RISamplePick";
    public ModuleSelectionKind RequiredSelection => ModuleSelectionKind.Curve;
    public ModuleDocumentScope SupportedDocuments => ModuleDocumentScope.Model;
    public ModuleResult Run(IModuleContext context) =>
        ModuleResult.Ok("Picked " + ModuleServices.Selection(context).Kinds);
}
#else
/// <summary>JaldaTec.Tools.Sample.dll: two commands and a panel; the "boom" command throws.</summary>
public sealed class SampleTool : IMultiCommandModule, IPanelModule
{
    public string? TabName => "Sample";
    public string? PanelTabName => "Sample panel";

    public IReadOnlyList<ModuleCommand> GetCommands(IModuleContext context) =>
    [
        new ModuleCommand { Id = "count", Label = "Count", CommandName = "RISampleCount" },
        new ModuleCommand { Id = "boom", Label = "Boom" },
    ];

    public ModuleResult Run(IModuleContext context) => RunCommand("count", context);

    // Answers any id but "boom": refusing ids the module does not list is the loader's job.
    public ModuleResult RunCommand(string commandId, IModuleContext context) =>
        commandId == "boom" ? throw new InvalidOperationException("boom") : ModuleResult.Ok(commandId + " on " + context.Platform);

    public object? CreatePanel(IModuleContext context) => "Panel on " + context.Platform;
}
#endif
