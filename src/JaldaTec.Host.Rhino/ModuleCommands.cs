/*
 * Keeps a case-insensitive registry that maps module command names to either a locally loaded
 * development tool or a cached market module, and runs those commands by name. Development modules
 * come from DLLs in the directories listed in an environment variable. Market modules are
 * registered from cached or freshly fetched listings. Both paths go through Add, which lets a
 * local entry shadow a market entry of the same name. Run looks a name up and, on a miss,
 * refreshes the market registry and tries again; it also records the name as recently used,
 * prompts for a selection where needed, and dispatches the command. SyncAliases mirrors the
 * registered names into Rhino aliases that call RIRun, and RIRun prompts for a name and calls Run.
 */
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using JaldaTec.Contracts;
using JaldaTec.Loader;
using JaldaTec.Market;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Rhino.ApplicationSettings;

namespace JaldaTec.Host.Rhino;

internal static class ModuleCommands
{
    /// <summary>
    /// A valid name is "RI" followed by 1 to 62 letters, digits or underscores, so 3 to 64
    /// characters in all. "RIEdgeFlange" matches; "RI", "ri_x" and "RI-Box" do not.
    /// </summary>
    private static readonly Regex CommandNamePattern = new("^RI[A-Za-z0-9_]{1,62}$");
    /// <summary>
    /// Guards Entries, Dev and _online. It is held only for short bookkeeping and never while a
    /// module runs or while waiting on the network.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Keys ignore case, so "RIBox" and "ribox" name the same entry.
    /// </summary>
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase);
    public const string DevModulesVariable = "JALDATEC_DEV_MODULES";
    /// <summary>
    /// Aliases whose macro begins with this prefix count as owned by SyncAliases; all other aliases
    /// are left alone.
    /// </summary>
    private const string AliasMacroPrefix = "_RIRun ";
    private static readonly ModuleLoader DevLoader = new();
    private static readonly List<(string file, IModuleTool tool)> Dev = [];
    private static readonly TimeSpan MarketWait = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The in-flight online refresh. Concurrent lookups share it until it completes, so only one
    /// refresh runs at a time.
    /// </summary>
    private static Task<IReadOnlyList<CachedModule>> _online;

    private sealed class Entry
    {
        /// <summary>
        /// An empty CommandId marks a single-tool entry; a non-empty one names a command inside a
        /// multi-command module.
        /// </summary>
        public string Name = "", CommandId = "", Module = "";
        public CachedModule Market;
        public IModuleTool Local;
        public ModuleSelectionKind Selection;
    }

    public static IReadOnlyList<(string file, IModuleTool tool)> DevModules
    {
        // Returns a copy, so callers can enumerate it while loading continues under the lock.
        get { lock (Gate) return [.. Dev]; }
    }

    /// <summary>
    /// Raised with the entry's registered name before each run; exceptions thrown by handlers are
    /// logged as warnings and the run goes on.
    /// </summary>
    public static event Action<string> Ran;

    public static bool IsCommandName(string id) => CommandNamePattern.IsMatch(id ?? "");

    /// <summary>
    /// A non-blank CommandName takes priority with no fallback. " RIBox " gives "RIBox", but
    /// CommandName "Box" gives null even when Id is "RIBox".
    /// </summary>
    public static string NameOf(ModuleCommand c)
    {
        if (!string.IsNullOrWhiteSpace(c.CommandName))
            return IsCommandName(c.CommandName.Trim()) ? c.CommandName.Trim() : null;
        return IsCommandName(c.Id) ? c.Id : null;
    }

    public static string NameOf(ModuleLoader.ModuleRequirements requirements)
    {
        // A null requirements object or null name falls through to IsCommandName(""), which is
        // false, so null is returned.
        return IsCommandName(requirements?.CommandName?.Trim()) ? requirements.CommandName.Trim() : null;
    }

    public static IReadOnlyList<string> Names()
    {
        lock (Gate) return [.. Entries.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)];
    }

    public static void LoadDevModules(IModuleContext context)
    {
        var raw = Environment.GetEnvironmentVariable(DevModulesVariable) ?? "";
        // An unset or blank variable loads nothing and skips alias syncing.
        if (raw.Trim().Length == 0) return;
        // Semicolon-separated directory list; empty segments are dropped and each path is trimmed.
        foreach (var dir in raw.Split([';'], StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()))
        {
            if (!Directory.Exists(dir))
            {
                global::Rhino.RhinoApp.WriteLine(HostText.L("JaldaTec: thư mục module phát triển không có: ") + dir);
                continue;
            }
            // Only files at the top level of the directory that match the pattern are scanned.
            foreach (var file in Directory.GetFiles(dir, "JaldaTec.Tools.*.dll"))
            {
                try
                {
                    // A null result means the DLL is not a module tool, and it is skipped without
                    // a message.
                    var tool = DevLoader.LoadLocalModule(File.ReadAllBytes(file));
                    if (tool is null) continue;
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    // The tool is recorded in Dev even if it ends up contributing zero commands.
                    lock (Gate) Dev.Add((fileName, tool));
                    var added = 0;
                    // A module that exposes a command set registers one entry per validly named
                    // command. Otherwise the whole tool is registered under its single command
                    // name, with the selection it declares.
                    var set = ModuleLoader.CommandsOf(tool, context);
                    if (set is not null)
                    {
                        foreach (var command in set.Commands)
                        {
                            var name = NameOf(command);
                            if (name is null) continue;
                            // Development entries always carry Local, so Add lets them replace
                            // market entries of the same name.
                            Add(new Entry { Name = name, CommandId = command.Id, Module = fileName, Local = tool }); added++;
                        }
                    }
                    else if (IsCommandName(ModuleLoader.CommandNameOf(tool)))
                    {
                        Add(new Entry
                        {
                            Name = ModuleLoader.CommandNameOf(tool),
                            Module = fileName,
                            Local = tool,
                            Selection = (tool as ISelectionScopedModule)?.RequiredSelection ?? ModuleSelectionKind.None
                        });
                        added++;
                    }
                    global::Rhino.RhinoApp.WriteLine(string.Format(HostText.L("JaldaTec: module phát triển {0} — {1} lệnh."), Path.GetFileName(file), added));
                }
                catch (Exception ex)
                {
                    // A failing file is logged and reported, and the remaining files still load.
                    JaldaTecLog.Error("Nạp module phát triển lỗi: " + file, ex);
                    global::Rhino.RhinoApp.WriteLine(string.Format(HostText.L("JaldaTec: không nạp được {0} — {1}"), Path.GetFileName(file), ex.Message));
                }
            }
        }
        // Runs once after all directories are scanned, even if nothing was added.
        SyncAliases();
    }

    public static void RegisterMarket(CachedModule module, ModuleLoader.ModuleCommandSet set)
    {
        if (module is null || set?.Commands is null) return;
        // Tracks whether any Add really changed the registry, so aliases are resynced only when
        // needed.
        var changed = false;
        foreach (var command in set.Commands)
        {
            var name = NameOf(command);
            if (name is null) continue;
            // Uses |= rather than ||= style short-circuiting, so every command is added, not just
            // those up to the first change.
            changed |= Add(new Entry { Name = name, CommandId = command.Id, Module = module.Name, Market = module });
        }
        if (changed) SyncAliases();
    }

    public static void RegisterMarket(CachedModule module, ModuleLoader.ModuleRequirements requirements)
    {
        // The single-tool market path: the entry has no CommandId, and its selection comes from
        // the requirements.
        var name = module is null ? null : NameOf(requirements);
        if (name is null) return;
        if (Add(new Entry { Name = name, Module = module.Name, Market = module, Selection = requirements.Selection })) SyncAliases();
    }

    private static bool Add(Entry e)
    {
        lock (Gate)
        {
            // A market entry never replaces a local one; a local entry may replace either kind.
            if (Entries.TryGetValue(e.Name, out var current) && current.Local is not null && e.Local is null)
                return false;
            // The entry is overwritten either way, but the change is reported only if the module,
            // command id, local tool or market Sha256 differ. Re-registering a market module with
            // the same hash returns false; a new hash returns true.
            var unchanged = current is not null && current.Module == e.Module && current.CommandId == e.CommandId
                && current.Local == e.Local && current.Market?.Sha256 == e.Market?.Sha256;
            Entries[e.Name] = e;
            return !unchanged;
        }
    }

    public static Result Run(string name, bool scripted, IModuleContext context)
    {
        // On a miss, the market registry is refreshed and the lookup is tried once more.
        var entry = Find(name);
        if (entry is null)
        {
            RefreshMarket(name, context);
            entry = Find(name);
        }
        if (entry is null)
        {
            global::Rhino.RhinoApp.WriteLine(string.Format(HostText.L("JaldaTec: không có lệnh module \"{0}\" — module chưa mua / chưa nạp (mở bảng JaldaTec)."), name));
            return Result.Nothing;
        }
        ModuleResult r;
        try
        {
            // Touch reports whether the recent-command preferences changed, and they are saved
            // only then. A failure here is only a warning and does not stop the run.
            if (MarketSession.Prefs.Touch(entry.Name)) MarketSession.PrefsStore.Save(MarketSession.Prefs);
            Ran?.Invoke(entry.Name);
        }
        catch (Exception ex) { JaldaTecLog.Warn("Ghi lệnh gần đây lỗi: " + ex.Message); }
        // The run scope is disposed when the block exits, including the early return when the
        // selection prompt fails.
        using (ModuleCommandRun.Enter(entry.Name, scripted))
        {
            if (entry.CommandId.Length > 0)
            {
                // Any entry whose Local is not a multi-command module, including market entries
                // where Local is null, runs from the market cache.
                var multi = entry.Local as IMultiCommandModule;
                r = multi is not null ? ModuleLoader.RunLoadedCommand(multi, entry.CommandId, context) : MarketSession.Client.RunCommandFromCache(entry.Market, entry.CommandId, context);
            }
            else
            {
                // The selection preflight applies only to single-tool entries.
                var prepared = EnsureSelection(entry.Selection, entry.Name);
                if (prepared != Result.Success) return prepared;
                r = entry.Local is not null ? ModuleLoader.RunLoadedTool(entry.Local, context) : MarketSession.Client.RunFromCache(entry.Market, context);
            }
        }
        // A null result counts as success and prints nothing.
        if (r is null) return Result.Success;
        if (!string.IsNullOrWhiteSpace(r.Message)) global::Rhino.RhinoApp.WriteLine("JaldaTec [" + entry.Module + "]: " + r.Message);
        // Cancellation is checked before Success, so a canceled result maps to Cancel whatever its
        // Success flag says.
        if (r.IsCanceled) return Result.Cancel;
        return r.Success ? Result.Success : Result.Failure;
    }

    private static Result EnsureSelection(ModuleSelectionKind kinds, string name)
    {
        var doc = global::Rhino.RhinoDoc.ActiveDoc;
        // No prompt is shown when nothing is required, there is no active document, or objects are
        // already selected. An existing selection is not checked against kinds.
        if (kinds == ModuleSelectionKind.None || doc is null || doc.Objects.GetSelectedObjects(false, false).Any()) return Result.Success;
        var get = new GetObject();
        get.SetCommandPrompt(string.Format(HostText.L("Chọn đối tượng cho {0} ({1})"), name, SelectionKindMap.Display(kinds)));
        var filter = SelectionKindMap.ToRhino(kinds);
        // A filter of 0 leaves geometry types unrestricted.
        if (filter != 0) get.GeometryFilter = (global::Rhino.DocObjects.ObjectType)filter;
        get.GroupSelect = true;
        // GetMultiple(1, 0) asks for at least one object with no upper limit. Escape or any other
        // non-object result returns the getter's command result.
        if (get.GetMultiple(1, 0) != GetResult.Object) return get.CommandResult();
        foreach (var found in get.Objects())
            found.Object()?.Select(true);
        return Result.Success;
    }

    private static Entry Find(string name)
    {
        // A null name looks up "", which can never be a registered name.
        lock (Gate) return Entries.TryGetValue(name ?? "", out var e) ? e : null;
    }

    private static void RefreshMarket(string name, IModuleContext context)
    {
        try
        {
            // The local disk cache is tried first; its errors are logged and the lookup falls
            // through to the online refresh.
            Register(MarketSession.Client.CachedRunnableModules(), context);
        }
        catch (Exception ex) { JaldaTecLog.Warn("Tra lệnh module trong cache lỗi: " + ex.Message); }
        if (Find(name) is not null) return;
        Task<IReadOnlyList<CachedModule>> refresh;
        lock (Gate)
        {
            // A new refresh starts only when none is pending. Its 15-second token source is
            // disposed when the task ends.
            if (_online is null || _online.IsCompleted)
            {
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                _online = Task.Run(() => MarketSession.RefreshModulesAsync(cts.Token));
                _online.ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);
            }
            refresh = _online;
        }
        // Waits at most two seconds. Index 0 means the task ended in time, in any state.
        if (Task.WaitAny(new Task[] { refresh }, MarketWait) == 0)
        {
            if (refresh.Status == TaskStatus.RanToCompletion) Register(refresh.Result, context);
            else JaldaTecLog.Warn("Tra lệnh module của chợ lỗi: " + refresh.Exception?.GetBaseException().Message);
            return;
        }
        // On the slow path, Run gets a miss now. The continuation registers results later on the
        // UI thread and tells the user to type the command again.
        global::Rhino.RhinoApp.WriteLine(HostText.L("JaldaTec: đang tra danh sách module của chợ (mạng chậm) — sẽ báo khi xong."));
        refresh.ContinueWith(t => global::Rhino.RhinoApp.InvokeOnUiThread(() =>
        {
            if (t.Status != TaskStatus.RanToCompletion)
            {
                JaldaTecLog.Warn("Tra lệnh module của chợ lỗi: " + t.Exception?.GetBaseException().Message);
                return;
            }
            // Uses MarketSession.Context, not the context passed to RefreshMarket.
            Register(t.Result, MarketSession.Context);
            SyncAliases();
            global::Rhino.RhinoApp.WriteLine(Find(name) is null
                ? string.Format(HostText.L("JaldaTec: chợ không có lệnh module \"{0}\"."), name)
                : string.Format(HostText.L("JaldaTec: đã có lệnh \"{0}\" — gõ lại để chạy."), name));
        }), TaskScheduler.Default);
    }

    private static void Register(IReadOnlyList<CachedModule> modules, IModuleContext context)
    {
        // Expired modules are skipped. Each remaining module is registered per command if it
        // describes commands, otherwise by its requirements, otherwise not at all.
        foreach (var module in modules.Where(m => !m.IsExpired))
        {
            var description = MarketSession.Client.Describe(module, context, HostText.Code, true);
            if (description?.Commands is not null) RegisterMarket(module, description.Commands);
            else if (description?.Requirements is not null) RegisterMarket(module, description.Requirements);
        }
    }

    /// Alias tự động cho lệnh module chỉ có ở ngăn hiển thị + trang chợ (trỏ macro "_RIRun <tên>").
    /// Chỉ quản lý alias do mình tạo; alias tự đặt thì thêm tên thật trùng rồi sẽ đè alias (xem hướng dẫn chợ).
    public static void SyncAliases()
    {
        try
        {
            HashSet<string> names;
            // Names are copied under the lock so the Rhino alias calls happen outside it.
            lock (Gate) names = new HashSet<string>(Entries.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var alias in CommandAliasList.GetNames())
            {
                var macro = CommandAliasList.GetMacro(alias) ?? "";
                // Removes only owned aliases whose name is no longer registered.
                if (macro.StartsWith(AliasMacroPrefix, StringComparison.Ordinal) && !names.Contains(alias))
                    CommandAliasList.Delete(alias);
            }
            foreach (var name in names)
            {
                var macro = AliasMacroPrefix + name;
                if (CommandAliasList.IsAlias(name))
                {
                    var existing = CommandAliasList.GetMacro(name) ?? "";
                    // Repoints an owned alias whose macro names something else; a user alias with
                    // the same name is kept.
                    if (existing.StartsWith(AliasMacroPrefix, StringComparison.Ordinal) && existing != macro)
                        CommandAliasList.SetMacro(name, macro);
                }
                else if (Command.LookupCommandId(name, true) == Guid.Empty && Command.LookupCommandId(name, false) == Guid.Empty)
                    CommandAliasList.Add(name, macro);
            }
        }
        catch (Exception ex) { JaldaTecLog.Warn("Đặt alias lệnh module lỗi: " + ex.Message); }
    }
}

/// <summary>
/// Lệnh hỏi tên lệnh module rồi gọi lại <c>ModuleCommands.Run</c>, nên có đủ
/// preflight yêu cầu đối tượng + giao diện theo-lệnh.
/// </summary>
public sealed class RIRunCommand : Command
{
    public override string EnglishName => "RIRun";

    protected override Result RunCommand(global::Rhino.RhinoDoc doc, RunMode mode)
    {
        var name = "";
        // Anything other than a successful string entry, such as Escape, ends the command with
        // that result.
        var got = RhinoGet.GetString(HostText.L("Lệnh module (vd RIEdgeFlange)"), false, ref name);
        if (got != Result.Success) return got;
        name = (name ?? "").Trim();
        var scripted = mode == RunMode.Scripted;
        // A leading "-" forces scripted mode, then a leading "_" is stripped, so "-_RIBox" runs
        // "RIBox" scripted. The order matters: "_-RIBox" leaves "-RIBox", which matches no name.
        if (name.StartsWith("-", StringComparison.Ordinal)) { scripted = true; name = name.Substring(1); }
        if (name.StartsWith("_", StringComparison.Ordinal)) name = name.Substring(1);
        // A name that is empty after stripping does nothing.
        if (name.Length == 0) return Result.Nothing;
        return ModuleCommands.Run(name, scripted, MarketSession.Context);
    }
}
