/*
 * Runs ModuleLoader against the sample module DLLs that the build copies to modules/. Each test
 * seals a DLL with ModuleCrypto and passes the cipher, key, IV and SHA-256 to the loader, then
 * checks the run result, the description, the panel or the loaded-module registry. That registry
 * is static and keyed by SHA-256, so the assertions hold whether or not an earlier test already
 * loaded the same module.
 */
using System.Runtime.Loader;
using JaldaTec.Contracts;
using JaldaTec.Loader;
using Xunit;

namespace JaldaTec.Tests;

// The sample DLLs are copied to modules/ by the csproj; the registry is static, so a module may already be loaded.
public class LoaderTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so the loader and context are fresh each time while
    /// the registry is shared.
    /// </summary>
    private readonly ModuleLoader _loader = new();
    private readonly TestModuleContext _context = new();

    private static byte[] Dll(string name) =>
        File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "modules", "JaldaTec.Tools." + name + ".dll"));

    /// <summary>
    /// Each call encrypts again, giving its own key, IV, cipher and the SHA-256 the loader is asked
    /// to check.
    /// </summary>
    private static ModuleCrypto.EncryptedModule Sealed(string name) => ModuleCrypto.Encrypt(Dll(name));

    /// <summary>
    /// Runs one command of the Sample module by id. The tests expect it to offer count and boom.
    /// </summary>
    private ModuleResult RunCommand(string id)
    {
        var m = Sealed("Sample");
        return _loader.LoadAndRunCommand(() => m.Cipher, m.KeyBase64, m.IvBase64, m.Sha256, id, _context);
    }

    [Fact]
    public void EncryptedModuleRuns()
    {
        var m = Sealed("SampleHello");
        var result = _loader.LoadAndRun(m.Cipher, m.KeyBase64, m.IvBase64, m.Sha256, _context);
        Assert.True(result.Success);
        Assert.Equal("Hello Test", result.Message);
        // The registry is queried with the hex digest uppercased.
        Assert.True(ModuleLoader.IsInstantiated(m.Sha256.ToUpperInvariant()));
    }

    [Fact]
    public void WrongShaOrKeyFails()
    {
        var m = Sealed("SampleHello");
        var other = ModuleCrypto.Encrypt(new byte[16]);
        // A digest that does not match the cipher, or a key from another encryption, gives a
        // failed result, not an exception.
        Assert.False(_loader.LoadAndRun(m.Cipher, m.KeyBase64, m.IvBase64, new string('0', 64), _context).Success);
        // No SHA-256 given, so the registry cannot answer and the blob must be decrypted.
        Assert.False(_loader.LoadAndRun(m.Cipher, other.KeyBase64, m.IvBase64, null, _context).Success);
    }

    [Fact]
    public void CommandRunsById() => Assert.Equal("count on Test", RunCommand("count").Message);

    [Fact]
    public void UnknownOrThrowingCommandFails()
    {
        // Neither an unknown id nor a command that throws escapes as an exception. Both fail with
        // the id in the message.
        var unknown = RunCommand("nope");
        Assert.False(unknown.Success);
        Assert.Contains("nope", unknown.Message);
        var thrown = RunCommand("boom");
        Assert.False(thrown.Success);
        Assert.Contains("boom", thrown.Message);
    }

    [Fact]
    public void DescribeGivesRequirementsCommandsAndPanel()
    {
        var m = Sealed("Sample");
        // Describe reports the command tab, the command ids in declared order, each command's
        // name, the selection requirement and whether a panel exists.
        var d = _loader.Describe(() => m.Cipher, m.KeyBase64, m.IvBase64, m.Sha256, _context);
        Assert.Equal("Sample", d.Commands!.TabName);
        Assert.Equal(["count", "boom"], d.Commands.Commands.Select(c => c.Id));
        Assert.Equal("RISampleCount", d.Commands.Commands[0].CommandName);
        Assert.Equal(ModuleSelectionKind.None, d.Requirements!.Selection);
        Assert.True(d.HasPanel);
        Assert.Equal("Sample panel", d.PanelTabName);
    }

    [Fact]
    public void PreloadedModuleAnswersFromRegistry()
    {
        var m = Sealed("SamplePick");
        // Preload loads the module without running it, so TryDescribeLoaded can answer from the
        // registry. SamplePick declares requirements but no command list and no panel.
        Assert.True(_loader.Preload(() => m.Cipher, m.KeyBase64, m.IvBase64, m.Sha256));
        Assert.True(ModuleLoader.IsLoaded(m.Sha256));
        Assert.True(_loader.TryDescribeLoaded(m.Sha256, _context, out var d));
        Assert.Equal(ModuleSelectionKind.Curve, d.Requirements!.Selection);
        Assert.Equal(ModuleDocumentScope.Model, d.Requirements.Documents);
        Assert.Equal("RISamplePick", d.Requirements.CommandName);
        Assert.Null(d.Commands);
        Assert.False(d.HasPanel);
    }

    [Fact]
    public void PanelIsBuiltOnceAndCached()
    {
        var m = Sealed("Sample");
        // The first inspection builds the panel, and the registry then returns the same instance.
        // A module without a panel gives a result with Error set instead of throwing.
        var panel = _loader.InspectPanel(() => m.Cipher, m.KeyBase64, m.IvBase64, m.Sha256, _context);
        Assert.Equal(("Sample panel", "Panel on Test"), (panel.TabName, panel.Content));
        Assert.True(_loader.TryInspectPanelLoaded(m.Sha256, out var cached));
        Assert.Same(panel, cached);

        var pick = Sealed("SamplePick");
        Assert.NotNull(_loader.InspectPanel(() => pick.Cipher, pick.KeyBase64, pick.IvBase64, pick.Sha256, _context).Error);
    }

    [Fact]
    public void LocalModuleLoadsInItsOwnContext()
    {
        // A plain DLL loads without decryption into its own collectible AssemblyLoadContext. A
        // single-command tool has no command list, and bytes that are not an assembly give null.
        var tool = _loader.LoadLocalModule(Dll("SampleHello"))!;
        Assert.Equal("RISampleHello", ModuleLoader.CommandNameOf(tool));
        Assert.Null(ModuleLoader.CommandsOf(tool, _context));
        Assert.Equal("Hello Test", ModuleLoader.RunLoadedTool(tool, _context).Message);
        var context = AssemblyLoadContext.GetLoadContext(tool.GetType().Assembly)!;
        Assert.True(context != AssemblyLoadContext.Default && context.IsCollectible);
        Assert.Null(_loader.LoadLocalModule(new byte[64]));
    }
}
