using System;
using System.Collections.Generic;
using JaldaTec.Contracts;

namespace JaldaTec.Loader
{
    /// <summary>
    /// Giải mã, nạp và chạy module. Mỗi module một AssemblyLoadContext riêng, dùng chung
    /// JaldaTec.Contracts với host; module đã nạp được giữ theo SHA-256 cho mọi ModuleLoader.
    /// </summary>
    public sealed class ModuleLoader
    {
        /// <summary>Những gì module cần từ host.</summary>
        public sealed class ModuleRequirements
        {
            public ModuleDocumentScope Documents { get; set; } = ModuleDocumentScope.Any;
            public ModuleSelectionKind Selection { get; set; }
            public ModuleModelRequirement Model { get; set; }
            public string? CommandName { get; set; }
        }

        /// <summary>Mô tả module: yêu cầu, bộ lệnh (null = module một lệnh), giao diện.</summary>
        public sealed class ModuleDescription
        {
            public ModuleRequirements? Requirements { get; set; }
            public ModuleCommandSet? Commands { get; set; }
            public bool HasPanel { get; set; }
            public string? PanelTabName { get; set; }
            public bool FromManifest { get; set; }
        }

        /// <summary>Bộ lệnh của module nhiều lệnh.</summary>
        public sealed class ModuleCommandSet
        {
            public string? TabName { get; set; }
            public IReadOnlyList<ModuleCommand> Commands { get; set; } = Array.Empty<ModuleCommand>();
        }

        /// <summary>Giao diện tab của module: Content là FrameworkElement, hoặc Error.</summary>
        public sealed class ModulePanel
        {
            public string? TabName { get; set; }
            public string? Error { get; set; }
            public object? Content { get; set; }
        }

        public ModuleResult LoadAndRun(byte[] encrypted, string key, string iv, string sha256, IModuleContext context) => throw new NotImplementedException();
        public ModuleResult LoadAndRun(Func<byte[]> blob, string key, string iv, string sha256, IModuleContext context) => throw new NotImplementedException();
        public ModuleResult LoadAndRunCommand(Func<byte[]> blob, string key, string iv, string sha256, string commandId, IModuleContext context) => throw new NotImplementedException();
        public bool TryInspectPanelLoaded(string sha256, out ModulePanel panel) => throw new NotImplementedException();
        public ModulePanel InspectPanel(Func<byte[]> blob, string key, string iv, string sha256, IModuleContext context) => throw new NotImplementedException();
        public bool TryInspectCommandsLoaded(string sha256, IModuleContext context, out ModuleCommandSet commands) => throw new NotImplementedException();
        public ModuleCommandSet InspectCommands(Func<byte[]> blob, string key, string iv, string sha256, IModuleContext context) => throw new NotImplementedException();
        public bool TryDescribeLoaded(string sha256, IModuleContext context, out ModuleDescription description) => throw new NotImplementedException();
        public ModuleDescription Describe(Func<byte[]> blob, string key, string iv, string sha256, IModuleContext context) => throw new NotImplementedException();
        public bool Preload(Func<byte[]> blob, string key, string iv, string sha256) => throw new NotImplementedException();
        public ModuleRequirements InspectRequirements(Func<byte[]> blob, string key, string iv, string sha256) => throw new NotImplementedException();
        public IModuleTool? LoadLocalModule(byte[] assemblyBytes) => throw new NotImplementedException();

        public static bool IsLoaded(string sha256) => throw new NotImplementedException();
        public static bool IsInstantiated(string sha256) => throw new NotImplementedException();
        public static ModuleCommandSet? CommandsOf(IModuleTool tool, IModuleContext context) => throw new NotImplementedException();
        public static string? CommandNameOf(IModuleTool tool) => throw new NotImplementedException();
        public static ModuleResult RunLoadedCommand(IMultiCommandModule module, string commandId, IModuleContext context) => throw new NotImplementedException();
        public static ModuleResult RunLoadedTool(IModuleTool tool, IModuleContext context) => throw new NotImplementedException();
        public static void ShutdownAllModules() => throw new NotImplementedException();
    }
}
