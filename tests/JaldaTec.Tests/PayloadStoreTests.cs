/*
 * Integration tests for PayloadStore, which fetches zip payloads by id and version from the shared
 * in-process market server and extracts them under a local root, one folder per id and version.
 * Serve writes a zip straight into the server's data folder and returns its hash. Each test then
 * calls Ensure or EnsurePinned and reads the extracted file back. The tests cover choosing the
 * newest version, asking the server once per store, falling back to an installed copy when the
 * server is unreachable, and refusing zips whose hash or entry paths do not fit.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using JaldaTec.Contracts;
using JaldaTec.Market;
using Xunit;

namespace JaldaTec.Tests;

// PayloadStore against the server replacement, which serves {data}/payloads/{id}/{version}.zip.
[Collection(MarketCollection.Name)]
public sealed class PayloadStoreTests(MarketServerFixture server) : IDisposable
{
    /// <summary>
    /// Each test gets its own instance, so each gets a fresh root and payload id, and tests that
    /// share one server never see each other's payloads.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "jaldatec-payloads-" + Guid.NewGuid().ToString("N"));
    private readonly string _id = MarketServerFixture.NewId("pl");

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// Passing a URL lets a test aim the store at a closed port, which makes the server
    /// unreachable.
    /// </summary>
    private PayloadStore Store(string? url = null) => new(_root, url ?? server.Url);

    /// <summary>Puts a zip with one entry on the server; returns its SHA-256.</summary>
    private string Serve(string version, string text, string entry = "data/readme.txt")
    {
        // The zip goes where the server serves from: payloads, then the id, then one zip per
        // version.
        var zip = Path.Combine(server.State.DataFolder, "payloads", _id, version + ".zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
            writer.Write(text);
        // The hash is taken over the zip file exactly as written, in lowercase hex, and is the
        // value EnsurePinned is later given.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))).ToLowerInvariant();
    }

    private static string Read(PayloadResult result) => File.ReadAllText(Path.Combine(result.Directory!, "data", "readme.txt"));

    [Fact]
    public void EnsureDownloadsAndExtractsTheLatestVersion()
    {
        Serve("1.2.9", "older");
        // 1.2.10 must win over 1.2.9, so versions are compared as numbers; compared as text,
        // "1.2.9" would sort last.
        Serve("1.2.10", "latest");
        var result = Store().Ensure(_id, null, default);
        Assert.Equal(Path.Combine(_root, _id, "1.2.10"), result.Directory);
        Assert.Equal("latest", Read(result));
        // No partial-download file may be left at the root once the download has succeeded.
        Assert.Empty(Directory.GetFiles(_root, "*.part"));
    }

    [Fact]
    public void NewerVersionOnTheServerIsTakenOncePerSession()
    {
        var store = Store();
        Serve("1.0.0", "one");
        store.Ensure(_id, null, default);
        Serve("1.0.1", "two");
        Assert.Equal("two", Read(store.Ensure(_id, null, default)));
        Serve("1.0.2", "three");                                 // the server is asked once per payload and session
        Assert.Equal("two", Read(store.Ensure(_id, null, default)));
        // A new store starts a new session, so it asks the server again and gets 1.0.2.
        Assert.Equal("three", Read(Store().Ensure(_id, null, default)));
    }

    [Fact]
    public void WithTheServerDownTheInstalledCopyIsUsed()
    {
        // Port 1 refuses the connection, and with nothing installed yet there is nothing to fall
        // back on.
        Assert.False(Store("http://127.0.0.1:1").Ensure(_id, null, default).Success);
        Serve("1.0.0", "one");
        Store().Ensure(_id, null, default);
        // Once a copy is installed under the same root, the unreachable server no longer causes a
        // failure.
        Assert.Equal("one", Read(Store("http://127.0.0.1:1").Ensure(_id, null, default)));
    }

    [Fact]
    public void PinnedVersionIsExtractedOnlyWhenItsHashMatches()
    {
        var sha = Serve("2.0.0", "pinned");
        Serve("3.0.0", "newer");
        var folder = Path.Combine(_root, _id, "2.0.0");
        // A hash of 64 'a' characters does not match, so nothing is extracted and no 2.0.0 folder
        // is created.
        Assert.False(Store().EnsurePinned(_id, "2.0.0", new string('a', 64), null, default).Success);
        Assert.False(Directory.Exists(folder));
        // The upper-cased hash still matches, so case is ignored, and the pinned 2.0.0 is used
        // even though 3.0.0 is newer.
        Assert.Equal("pinned", Read(Store().EnsurePinned(_id, "2.0.0", sha.ToUpperInvariant(), null, default)));
    }

    /// <summary>Hands on every answer but a download's, which arrives damaged.</summary>
    private sealed class DamagedDownload() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Only responses whose path ends in /download are swapped for 64 zero bytes; every other
        /// request is passed through unchanged.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            var response = await base.SendAsync(request, cancel);
            if (request.RequestUri!.AbsolutePath.EndsWith("/download")) response.Content = new ByteArrayContent(new byte[64]);
            return response;
        }
    }

    [Fact]
    public void LatestDownloadNotMatchingItsHashIsRefused()
    {
        Serve("1.0.0", "one");
        // The third argument supplies the HttpClient, which lets this store receive the damaged
        // downloads.
        var store = new PayloadStore(_root, server.Url, () => new HttpClient(new DamagedDownload()));
        Assert.Equal("Gói tải về không khớp mã băm — có thể hỏng đường truyền. Hãy thử lại.", store.Ensure(_id, null, default).Error);
        Assert.Empty(Directory.GetFiles(_root, "*.part"));
        // After the refusal no partial file is left and the payload does not count as ready.
        Assert.False(store.IsReady(_id));

        // A store with the default client installs 1.0.0 intact into the same root that the
        // damaged store reads from.
        Store().Ensure(_id, null, default);
        Serve("1.0.1", "two");                                   // a damaged newer version leaves the installed one in use
        Assert.Equal("one", Read(store.Ensure(_id, null, default)));
    }

    [Fact]
    public void EntryLeadingOutsideTheFolderIsRefused()
    {
        // Extracted from {root}/{id}/1.0.0, this entry would land at {root}/evil.txt.
        Serve("1.0.0", "escaped", entry: "../../evil.txt");
        Assert.Equal("Gói chứa đường dẫn ra ngoài thư mục đích.", Store().Ensure(_id, null, default).Error);
        // Searching the whole root is therefore enough to show that nothing escaped.
        Assert.Empty(Directory.GetFiles(_root, "evil.txt", SearchOption.AllDirectories));
        Assert.False(Store().IsReady(_id));
    }
}
