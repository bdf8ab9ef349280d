/*
 * Checks ModuleManifestStore, which saves module descriptions as files keyed by SHA-256 and
 * language and reads them back. Each test instance gets its own temporary folder, deleted in
 * Dispose. The tests cover loading with case differences, rejecting files whose content does not
 * match their key or format, skipping identical rewrites, and pruning manifests of modules no
 * longer kept.
 */
using JaldaTec.Contracts;
using JaldaTec.Loader;
using Xunit;

namespace JaldaTec.Tests;

public class ManifestStoreTests : IDisposable
{
    /// <summary>
    /// Lowercase digests. The tests pass uppercase copies to show that case does not matter.
    /// </summary>
    private const string Sha = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    private const string OtherSha = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "jaldatec-manifest-" + Guid.NewGuid().ToString("N"));
    private readonly ModuleManifestStore _store;

    public ManifestStoreTests() => _store = new ModuleManifestStore(_dir);

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The tab parameter lets a test save a different description under the same key.
    /// </summary>
    private static ModuleManifest Manifest(string sha, string tab = "Tab") => ModuleManifest.From(sha, "en", new ModuleLoader.ModuleDescription
    {
        Requirements = new() { CommandName = "RIThing", Selection = ModuleSelectionKind.Curve },
        Commands = new() { TabName = tab, Commands = [new ModuleCommand { Id = "a" }] },
        HasPanel = true,
    });

    [Fact]
    public void SavedManifestLoadsBySha256AndLanguage()
    {
        Assert.True(_store.Save(Manifest(Sha)));
        // Both the digest and the language match regardless of case, and a loaded manifest marks
        // its description FromManifest.
        var d = _store.TryLoad(Sha.ToUpperInvariant(), "EN")!.ToDescription();
        Assert.Equal(("RIThing", ModuleSelectionKind.Curve), (d.Requirements!.CommandName, d.Requirements.Selection));
        Assert.Equal("a", Assert.Single(d.Commands!.Commands).Id);
        Assert.True(d.HasPanel && d.FromManifest);
    }

    [Fact]
    public void WrongFormatShaOrLanguageGivesNull()
    {
        _store.Save(Manifest(Sha));
        string path = _store.PathOf(Sha, "en");
        // The copies keep the digest and language written inside them, so loading them under
        // another key gives null. The store checks the content, not just the file path. A format
        // number other than 1 is refused too.
        File.Copy(path, _store.PathOf(OtherSha, "en"));
        File.Copy(path, _store.PathOf(Sha, "fr"));
        Assert.Null(_store.TryLoad(OtherSha, "en"));
        Assert.Null(_store.TryLoad(Sha, "fr"));
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"format\":1", "\"format\":0"));
        Assert.Null(_store.TryLoad(Sha, "en"));
    }

    [Fact]
    public void SameContentIsNotRewritten()
    {
        // Save reports whether it wrote. Identical content is skipped even by a new store on the
        // same folder, so the check is made against the file on disk, while a changed tab is
        // written.
        Assert.True(_store.Save(Manifest(Sha)));
        Assert.False(_store.Save(Manifest(Sha)));
        Assert.False(new ModuleManifestStore(_dir).Save(Manifest(Sha)));
        Assert.True(_store.Save(Manifest(Sha, "Other tab")));
    }

    [Fact]
    public void PruneRemovesOnlyOrphans()
    {
        _store.Save(Manifest(Sha));
        _store.Save(Manifest(OtherSha));
        // Prune takes the digests to keep and returns how many manifests it removed.
        Assert.Equal(1, _store.Prune([Sha.ToUpperInvariant()]));
        Assert.NotNull(_store.TryLoad(Sha, "en"));
        Assert.Null(_store.TryLoad(OtherSha, "en"));
    }
}
