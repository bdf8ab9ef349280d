using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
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

        // Sổ module đã nạp, chung cho mọi ModuleLoader: SHA-256 (hex thường) của DLL gốc → module.
        private static readonly Dictionary<string, LoadedModule> Registry = new Dictionary<string, LoadedModule>(StringComparer.Ordinal);
        private static readonly object Gate = new object();

        private sealed class LoadedModule
        {
            public ModuleContext Context = null!;
            public Type ToolType = null!;
            public IModuleTool? Tool;
            public ModulePanel? Panel;
        }

        /// <summary>
        /// Context riêng (gỡ được) của một module. JaldaTec.Contracts là đúng bản host đang dùng, để kiểu của
        /// module ép được sang contracts; JaldaTec.Kernel cũng là bản của host (Perf giữ một mục điều khiển
        /// cho mỗi tên assembly); mọi assembly khác để context mặc định lo (trả null).
        /// </summary>
        private sealed class ModuleContext : AssemblyLoadContext
        {
            private const string KernelName = "JaldaTec.Kernel";
            private static readonly Assembly Contracts = typeof(IModuleTool).Assembly;
            /// <summary>
            /// Kernel resolves in the context that loaded this loader, or in Default.
            /// </summary>
            private static readonly AssemblyLoadContext Host = GetLoadContext(typeof(ModuleLoader).Assembly) ?? Default;

            /// <summary>
            /// Collectible, so ShutdownAllModules and a failed Load can unload it.
            /// </summary>
            public ModuleContext(string name) : base(name, isCollectible: true) { }

            /// <summary>
            /// Returning null hands resolution to the default context. Contracts must be the host's
            /// own assembly, otherwise IModuleTool inside the module is a different type and the
            /// cast in Instance fails.
            /// </summary>
            protected override Assembly? Load(AssemblyName name)
            {
                if (name.Name == Contracts.GetName().Name) return Contracts;
                if (name.Name == KernelName) return Host.LoadFromAssemblyName(name);
                return null;
            }
        }

        /// <summary>
        /// The array is wrapped in a delegate so it is only read when the module is not loaded yet.
        /// </summary>
        public ModuleResult LoadAndRun(byte[] encrypted, string key, string iv, string sha256, IModuleContext context) =>
            LoadAndRun(() => encrypted, key, iv, sha256, context);

        public ModuleResult LoadAndRun(Func<byte[]> blob, string key, string iv, string sha256, IModuleContext context)
        {
            // Load, create and run failures all come back as a failed result; this method does not
            // throw.
            try { return RunLoadedTool(Instance(Ensure(blob, key, iv, sha256)), context); }
            catch (Exception ex) { return Fail("Nạp module lỗi.", ex); }
        }

        public ModuleResult LoadAndRunCommand(Func<byte[]> blob, string key, string iv, string sha256, string commandId, IModuleContext context)
        {
            try
            {
                return Instance(Ensure(blob, key, iv, sha256)) is IMultiCommandModule multi
                    ? RunLoadedCommand(multi, commandId, context)
                    : ModuleResult.Fail(UiText.L("Module này không có nhiều lệnh."));
            }
            catch (Exception ex) { return Fail("Nạp module lỗi.", ex); }
        }

        /// <summary>Chỉ trả lời khi giao diện đã được dựng (bởi <see cref="InspectPanel"/>).</summary>
        public bool TryInspectPanelLoaded(string sha256, out ModulePanel panel)
        {
            // Also true for a cached error panel; false until InspectPanel has run for this hash.
            panel = Find(sha256)?.Panel!;
            return panel != null;
        }

        /// <summary>Dựng giao diện tab của module (một lần, giữ lại); lỗi hoặc không có giao diện → <see cref="ModulePanel.Error"/>.</summary>
        public ModulePanel InspectPanel(Func<byte[]> blob, string key, string iv, string sha256, IModuleContext context)
        {
            try
            {
                LoadedModule module = Ensure(blob, key, iv, sha256);
                // This error is not cached; the check repeats on every call.
                if (Instance(module) is not IPanelModule panelModule)
                    return new ModulePanel { Error = UiText.L("Module không có giao diện riêng.") };
                // A cached panel, including a cached error panel, is returned as is.
                lock (Gate)
                    if (module.Panel != null) return module.Panel;
                ModulePanel panel;
                // CreatePanel runs outside the lock, so two callers may build panels at once; the
                // first one stored wins and later ones are dropped. A build failure is cached too
                // and is not retried.
                try { panel = new ModulePanel { TabName = panelModule.PanelTabName, Content = panelModule.CreatePanel(context) }; }
                catch (Exception ex)
                {
                    JaldaTecLog.Error("Dựng giao diện module lỗi: " + module.ToolType.FullName, ex);
                    panel = new ModulePanel { Error = UiText.L("Không dựng được giao diện module: ") + Inner(ex).Message };
                }
                lock (Gate) return module.Panel ??= panel;
            }
            catch (Exception ex)
            {
                JaldaTecLog.Error("Nạp module để dựng giao diện lỗi.", ex);
                return new ModulePanel { Error = UiText.L("Không nạp được module: ") + Inner(ex).Message };
            }
        }

        public bool TryInspectCommandsLoaded(string sha256, IModuleContext context, out ModuleCommandSet commands)
        {
            commands = null!;
            LoadedModule? module = Find(sha256);
            if (module is null) return false;
            // Returns true with a null set for single-command modules. This may create the tool
            // instance.
            try { commands = CommandsOf(Instance(module), context)!; return true; }
            catch (Exception ex) { JaldaTecLog.Warn("Đọc lệnh của module đã nạp lỗi: " + Inner(ex).Message); return false; }
        }

        /// <summary>Bộ lệnh của module; null với module một lệnh. Ném lỗi khi không nạp được.</summary>
        public ModuleCommandSet InspectCommands(Func<byte[]> blob, string key, string iv, string sha256, IModuleContext context) =>
            CommandsOf(Instance(Ensure(blob, key, iv, sha256)), context)!;

        public bool TryDescribeLoaded(string sha256, IModuleContext context, out ModuleDescription description)
        {
            description = null!;
            LoadedModule? module = Find(sha256);
            if (module is null) return false;
            try { description = DescribeTool(Instance(module), context); return true; }
            catch (Exception ex) { JaldaTecLog.Warn("Mô tả module đã nạp lỗi: " + Inner(ex).Message); return false; }
        }

        /// <summary>Mô tả module (yêu cầu, bộ lệnh, giao diện). Ném lỗi khi không nạp được.</summary>
        public ModuleDescription Describe(Func<byte[]> blob, string key, string iv, string sha256, IModuleContext context) =>
            DescribeTool(Instance(Ensure(blob, key, iv, sha256)), context);

        /// <summary>Giải mã và nạp assembly trước (chưa tạo module); trả về thành công hay không.</summary>
        public bool Preload(Func<byte[]> blob, string key, string iv, string sha256)
        {
            try { Ensure(blob, key, iv, sha256); return true; }
            catch (Exception ex) { JaldaTecLog.Warn("Nạp trước module lỗi: " + Inner(ex).Message); return false; }
        }

        /// <summary>Những gì module cần từ host (không cần context). Ném lỗi khi không nạp được.</summary>
        public ModuleRequirements InspectRequirements(Func<byte[]> blob, string key, string iv, string sha256) =>
            RequirementsOf(Instance(Ensure(blob, key, iv, sha256)));

        /// <summary>Nạp DLL module không mã hoá (module phát triển); null khi không nạp được.</summary>
        public IModuleTool? LoadLocalModule(byte[] assemblyBytes)
        {
            try { return Instance(Load(assemblyBytes)); }
            catch (Exception ex) { JaldaTecLog.Error("Nạp module phát triển lỗi.", Inner(ex)); return null; }
        }

        public static bool IsLoaded(string sha256) => Find(sha256) != null;

        public static bool IsInstantiated(string sha256) => Find(sha256)?.Tool != null;

        /// <summary>Bộ lệnh của module nhiều lệnh; null = module một lệnh.</summary>
        public static ModuleCommandSet? CommandsOf(IModuleTool tool, IModuleContext context) =>
            tool is IMultiCommandModule multi
                ? new ModuleCommandSet { TabName = multi.TabName, Commands = multi.GetCommands(context) ?? Array.Empty<ModuleCommand>() }
                : null;

        public static string? CommandNameOf(IModuleTool tool) => tool?.CommandName;

        /// <summary>Chạy một lệnh theo id; id lạ hoặc lỗi của module → kết quả thất bại, không ném.</summary>
        public static ModuleResult RunLoadedCommand(IMultiCommandModule module, string commandId, IModuleContext context)
        {
            try
            {
                // The id must appear in the current GetCommands list; commands are re-read on
                // every run.
                if (!(module.GetCommands(context) ?? Array.Empty<ModuleCommand>()).Any(c => c?.Id == commandId))
                    return ModuleResult.Fail(UiText.L("Module không có lệnh: ") + commandId);
                return module.RunCommand(commandId, context);
            }
            catch (Exception ex) { return Fail("Lệnh module lỗi: " + commandId, ex); }
        }

        /// <summary>Chạy module; lỗi của module → kết quả thất bại, không ném.</summary>
        public static ModuleResult RunLoadedTool(IModuleTool tool, IModuleContext context)
        {
            try { return tool.Run(context); }
            catch (Exception ex) { return Fail("Module lỗi: " + tool?.GetType().FullName, ex); }
        }

        /// <summary>Dừng mọi module (Dispose nếu có), xoá sổ và gỡ các context.</summary>
        public static void ShutdownAllModules()
        {
            LoadedModule[] modules;
            lock (Gate)
            {
                // Copy and clear under the lock, then dispose and unload outside it, so module
                // Dispose code never runs while Gate is held.
                modules = Registry.Values.ToArray();
                Registry.Clear();
            }
            foreach (LoadedModule module in modules)
            {
                try
                {
                    (module.Tool as IDisposable)?.Dispose();
                    // Unload only starts unloading; memory is freed once nothing references the
                    // module's types.
                    module.Context.Unload();
                }
                catch (Exception ex) { JaldaTecLog.Error("Dừng module lỗi: " + module.ToolType.FullName, ex); }
            }
        }

        private static LoadedModule? Find(string? sha256)
        {
            // Trimmed and lower-cased to match the Sha256Hex keys, so " ABC…" and "abc…" find the
            // same entry.
            lock (Gate) return Registry.TryGetValue((sha256 ?? "").Trim().ToLowerInvariant(), out LoadedModule? m) ? m : null;
        }

        // Module đã nạp thì dùng luôn (không đọc, không giải mã blob); chưa thì giải mã — khoá sai hoặc
        // SHA-256 không khớp sẽ ném CryptographicException — rồi nạp.
        private static LoadedModule Ensure(Func<byte[]> blob, string key, string iv, string sha256) =>
            Find(sha256) ?? Load(ModuleCrypto.Decrypt(blob(), key, iv, sha256));

        /// <summary>
        /// The whole load runs under Gate and first rechecks the registry, so two threads that
        /// decrypted the same DLL end up sharing one module. The key is the hash of the actual
        /// bytes, not the caller's sha256 string.
        /// </summary>
        private static LoadedModule Load(byte[] assemblyBytes)
        {
            string sha = ModuleCrypto.Sha256Hex(assemblyBytes);
            lock (Gate)
            {
                if (Registry.TryGetValue(sha, out LoadedModule? known)) return known;
                // The context name uses the first 12 hex characters of the hash; names need not be
                // unique.
                var context = new ModuleContext("JaldaTec.Module." + sha.Substring(0, 12));
                try
                {
                    Assembly assembly = context.LoadFromStream(new MemoryStream(assemblyBytes));
                    Type[] tools = assembly.GetExportedTypes()
                        .Where(t => t.IsClass && !t.IsAbstract && typeof(IModuleTool).IsAssignableFrom(t)).ToArray();
                    // Exactly one exported concrete class implementing IModuleTool; zero or
                    // several abort the load.
                    if (tools.Length != 1)
                        throw new InvalidOperationException(string.Format(
                            UiText.L("{0} phải có đúng một lớp public cài IModuleTool (đang có {1})."), assembly.GetName().Name, tools.Length));
                    var module = new LoadedModule { Context = context, ToolType = tools[0] };
                    Registry[sha] = module;
                    JaldaTecLog.Info("Đã nạp module " + assembly.GetName().Name + " (" + sha + ").");
                    return module;
                }
                catch
                {
                    // A failed load leaves no registry entry, and its context is unloaded.
                    context.Unload();
                    throw;
                }
            }
        }

        private static IModuleTool Instance(LoadedModule module)
        {
            // One instance per module, shared by every ModuleLoader. If the constructor throws,
            // nothing is stored and the next call tries again; the error arrives wrapped in
            // TargetInvocationException, which Inner unwraps.
            lock (Gate) return module.Tool ??= (IModuleTool)Activator.CreateInstance(module.ToolType)!;
        }

        private static ModuleRequirements RequirementsOf(IModuleTool tool) => new ModuleRequirements
        {
            Documents = tool.SupportedDocuments,
            Selection = (tool as ISelectionScopedModule)?.RequiredSelection ?? ModuleSelectionKind.None,
            Model = tool.RequiredModel,
            CommandName = tool.CommandName,
        };

        private static ModuleDescription DescribeTool(IModuleTool tool, IModuleContext context) => new ModuleDescription
        {
            Requirements = RequirementsOf(tool),
            Commands = CommandsOf(tool, context),
            HasPanel = tool is IPanelModule,
            PanelTabName = (tool as IPanelModule)?.PanelTabName,
        };

        /// <summary>
        /// Unwraps a single level only, for the messages shown to the user and written to the log.
        /// </summary>
        private static Exception Inner(Exception ex) => ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;

        private static ModuleResult Fail(string logMessage, Exception ex)
        {
            ex = Inner(ex);
            JaldaTecLog.Error(logMessage, ex);
            // The log gets the full exception; the user sees only its message after a localized
            // prefix.
            return ModuleResult.Fail(UiText.L("Module lỗi: ") + ex.Message);
        }
    }
}
