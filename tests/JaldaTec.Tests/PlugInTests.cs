/*
 * Runs the plug-in's commands through RhinoApp.RunScript after JaldaTecPlugIn has been loaded once
 * per process, with the shared market server as the session's license server. The constructor
 * points MarketSession at the fixture's server, loads the development modules from the test
 * output's modules folder and from one folder that does not exist, and loads the plug-in; the last
 * two steps run only once, through Lazy fields. Capture redirects console output and listens to
 * Command.EndCommand, so each test can check what a script printed and how its last command ended.
 * Perf, the language preference and the module cache are process-wide, so tests that change them
 * restore them in finally blocks.
 */
using JaldaTec.Host.Rhino;
using JaldaTec.Kernel.Diagnostics;
using JaldaTec.Loader;
using JaldaTec.Market;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.Runtime;
using Xunit;

namespace JaldaTec.Tests;

/// <summary>
/// The plug-in's commands as Rhino runs them after the load, through the stand-in. (On Linux the load
/// itself stops at the WPF panel; the commands are there all the same.)
/// </summary>
[Collection(MarketCollection.Name)]
public class PlugInTests
{
    /// <summary>
    /// This folder is never created, so loading the dev modules has to report it as absent.
    /// </summary>
    private static readonly string Missing = Path.Combine(Path.GetTempPath(), "jaldatec-no-such-folder");
    private static readonly Lazy<string> DevOutput = new(() =>
    {
        // The variable lists folders separated by ';'. It is cleared in finally so that nothing
        // else in the process reads it afterwards.
        Environment.SetEnvironmentVariable(ModuleCommands.DevModulesVariable, Path.Combine(AppContext.BaseDirectory, "modules") + ";" + Missing);
        try { return Capture(() => ModuleCommands.LoadDevModules(MarketSession.Context)).Output; }
        finally { Environment.SetEnvironmentVariable(ModuleCommands.DevModulesVariable, null); }
    });

    /// <summary>
    /// The four commands are passed in explicitly, and the Lazy makes sure the plug-in is loaded
    /// only once however many test instances are built.
    /// </summary>
    private static readonly Lazy<LoadReturnCode> Load = new(() =>
        PlugInHost.LoadPlugIn(new JaldaTecPlugIn(), new Command[] { new RIRunCommand(), new JaldaTecCommand(), new RIPerfReportCommand(), new RILanguageCommand() }, out _));

    /// <summary>
    /// xUnit builds one instance per test, so this runs before every test, but the Lazy values do
    /// their work only the first time.
    /// </summary>
    public PlugInTests(MarketServerFixture server)
    {
        // This must come first, because MarketSession.Client is created once from the server URL
        // and has to point at this server before anything touches it.
        server.SessionClient();
        _ = DevOutput.Value;
        // The load is expected to end with ErrorShowDialog; the tests below rely only on the
        // commands being registered.
        Assert.Equal(LoadReturnCode.ErrorShowDialog, Load.Value);
    }

    /// <summary>What an action prints, and the result of the last command it ran.</summary>
    internal static (string Output, Result? Result) Capture(Action action)
    {
        // result stays null if the action runs no command.
        Result? result = null;
        EventHandler<CommandEventArgs> ended = (_, e) => result = e.CommandResult;
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        Command.EndCommand += ended;
        // The handler is removed and the console restored even when the action throws, so one
        // failing test does not leave output redirected for the others.
        try { action(); }
        finally { Command.EndCommand -= ended; Console.SetOut(console); }
        return (output.ToString(), result);
    }

    /// <summary>
    /// The false argument turns off echo of the script.
    /// </summary>
    internal static (string Output, Result? Result) Run(string script) => Capture(() => RhinoApp.RunScript(script, false));

    [Fact]
    public void DevModulesRegisterTheirCommandsAndAliases()
    {
        // Each of the three sample DLLs must be reported with exactly one command.
        foreach (var dll in new[] { "Sample", "SampleHello", "SamplePick" })
            Assert.Contains(string.Format(HostText.L("JaldaTec: module phát triển {0} — {1} lệnh."), "JaldaTec.Tools." + dll + ".dll", 1), DevOutput.Value);
        Assert.Contains(HostText.L("JaldaTec: thư mục module phát triển không có: ") + Missing, DevOutput.Value);
        // Each module command also gets an alias whose macro is "_RIRun" followed by its name,
        // which is why the bare name works in the theory below.
        foreach (var name in new[] { "RISampleCount", "RISampleHello", "RISamplePick" })
            Assert.Equal("_RIRun " + name, CommandAliasList.GetMacro(name));
    }

    [Theory]
    [InlineData("_RIRun RISampleHello", "JaldaTec [JaldaTec.Tools.SampleHello]: Hello Rhino")]
    [InlineData("_RIRun -RISampleCount", "JaldaTec [JaldaTec.Tools.Sample]: count on Rhino")]
    [InlineData("RISampleHello", "JaldaTec [JaldaTec.Tools.SampleHello]: Hello Rhino")]
    public void TypedNameOrAliasRunsTheModuleCommand(string script, string printed)
    {
        // The rows cover the full _RIRun form, a leading dash on the module name, and the plain
        // alias.
        var (output, result) = Run(script);
        Assert.Contains(printed, output);
        Assert.Equal(Result.Success, result);
    }

    [Fact]
    public void UnknownNameFallsBackToCacheAndMarketThenReportsNothing()
    {
        // An unknown name ends with Result.Nothing and a message, not with a failure.
        var (output, result) = Run("_RIRun RINoSuchCommand");
        Assert.Contains(string.Format(HostText.L("JaldaTec: không có lệnh module \"{0}\" — module chưa mua / chưa nạp (mở bảng JaldaTec)."), "RINoSuchCommand"), output);
        Assert.Equal(Result.Nothing, result);
    }

    [Fact]
    public void ExpiredCachedModuleCommandIsNotFound()
    {
        var client = MarketSession.Client;
        var sha = new string('e', 64);
        // This builds an expired cache entry from a 16-byte blob and a manifest that ties its hash
        // to the command name.
        client.Cache.SaveBlob("Expired.aes", new byte[16]);
        client.Manifests.Save(new ModuleManifest { Sha256 = sha, Language = HostText.Code, CommandName = "RISampleExpired" });
        var module = new CachedModule { Name = "Expired", File = "Expired.aes", Sha256 = sha, ExpiresAt = DateTime.UtcNow.AddDays(-1) };
        // The state is saved under the machine id MarketSession itself uses, found by reflection,
        // so the shared client reads it. The module expired a day ago.
        client.Cache.Save(new ModuleCacheState { LastOnlineCheckUtc = DateTime.UtcNow, Modules = [module] }, MarketServerFixture.SessionMachine);
        // Expiry alone must hide the command. The cache is cleared afterwards because every test
        // shares MarketSession.Client.
        try { Assert.Equal(Result.Nothing, Run("_RIRun RISampleExpired").Result); }
        finally { client.Cache.Clear(); }
    }

    [Fact]
    public void PerfReportKeepsHostTimingWhenAModuleTimesItsRun()
    {
        // Perf.Enabled is process-wide, so its value is saved here and put back in finally.
        var was = Perf.Enabled;
        try
        {
            Run("_RIPerfReport On");
            // An empty scope is enough to record a host timing entry named tests.report.
            using (Perf.Scope("tests.report")) { }
            Assert.Equal(Result.Success, Run("_RIRun RISampleHello").Result);
            var report = Run("_RIPerfReport Report").Output;
            Assert.Contains("tests.report", report);
            // The module's own timing, sample.hello, must be added beside the host's entries
            // without replacing them.
            Assert.Contains("sample.hello", report);

            Run("_RIPerfReport Reset");
            // Reset must clear the earlier entries.
            Assert.DoesNotContain("tests.report", Run("_RIPerfReport Report").Output);

            Assert.Contains(HostText.L("JaldaTec: đã tắt đo thời gian."), Run("_RIPerfReport Off").Output);
            Assert.False(Perf.Enabled);
        }
        finally { Perf.SetEnabledAll(was); }
    }

    [Fact]
    public void LanguageCommandSwitchesTheInterfaceLanguage()
    {
        // The saved preference is written back and HostText invalidated afterwards, so later tests
        // run in the language they started with.
        var chosen = MarketSession.Prefs.Language;
        try
        {
            Run("_RILanguage ja");
            // Switching changes both the language code and what the same source string translates
            // to.
            Assert.Equal(("ja", "完了"), (HostText.Code, HostText.L("Xong")));
            Assert.Contains("interface language: English.", Run("_RILanguage en").Output);
            Assert.Equal(("en", "Done"), (HostText.Code, HostText.L("Xong")));
        }
        finally
        {
            MarketSession.Prefs.Language = chosen;
            MarketSession.PrefsStore.Save(MarketSession.Prefs);
            HostText.Invalidate();
        }
    }

    [Fact]
    public void SelectionToolPicksMatchingObjectsOrCancels()
    {
        var doc = RhinoDoc.Create(null);
        doc.Objects.Add(new RhinoObject(ObjectType.Mesh));
        // With only a mesh in the document nothing matches, so the pick tool cancels.
        Assert.Equal(Result.Cancel, Run("_RIRun RISamplePick").Result);

        var curve = new RhinoObject(ObjectType.Curve);
        doc.Objects.Add(curve);
        var (output, result) = Run("_RIRun RISamplePick");
        Assert.Contains("Picked Curve", output);
        Assert.Equal(Result.Success, result);
        // 1 is Rhino's state for a selected object, so the picked curve has been selected.
        Assert.Equal(1, curve.IsSelected(false));
    }

    [Fact]
    public void BridgeGivesVersionAndObjectData()
    {
        // GetPlugInObject hands back a table from names to delegates, which are called through
        // DynamicInvoke.
        var bridge = (IReadOnlyDictionary<string, Delegate>)new JaldaTecPlugIn().GetPlugInObject()!;
        var attributes = new ObjectAttributes();
        Assert.Equal(1, bridge["Version"].DynamicInvoke());
        bridge["ObjectData.Write"].DynamicInvoke(attributes, "k", "v");
        Assert.Equal("v", bridge["ObjectData.Read"].DynamicInvoke(attributes, "k"));
        bridge["ObjectData.Remove"].DynamicInvoke(attributes, "k");
        // After Remove, Read gives null instead of an empty value.
        Assert.Null(bridge["ObjectData.Read"].DynamicInvoke(attributes, "k"));
    }

    [Fact]
    public void ShutdownStopsModulesAndTheSession()
    {
        var plugIn = new JaldaTecPlugIn();
        var context = MarketSession.Context;
        var sample = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "modules", "JaldaTec.Tools.SampleHello.dll"));
        // SampleHello is loaded straight from its bytes, so Shutdown has a loaded module to stop.
        Assert.NotNull(new ModuleLoader().LoadLocalModule(sample));
        PlugInHost.Shutdown(plugIn);
        // The module is looked up by the SHA-256 of its bytes, and a new session context must have
        // replaced the old one.
        Assert.False(ModuleLoader.IsLoaded(ModuleCrypto.Sha256Hex(sample)));
        Assert.NotSame(context, MarketSession.Context);
    }
}
