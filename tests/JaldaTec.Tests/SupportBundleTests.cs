/*
 * Tests for SupportBundle, which writes a time-stamped zip holding an info text and the JaldaTec
 * log files, and keeps only the newest bundles. Info builds the text from the given key and value
 * pairs plus host details. Create takes the log folder, the output folder, that text and the time
 * to stamp, and returns the zip's path.
 */
using System.IO.Compression;
using JaldaTec.Host.Rhino;
using JaldaTec.Loader;
using Rhino;
using Xunit;

namespace JaldaTec.Tests;

public class SupportBundleTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "jaldatec-support-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void BundleHoldsTheInfoAndTheJaldaTecLogs()
    {
        var logs = Directory.CreateDirectory(Path.Combine(_root, "logs")).FullName;
        File.WriteAllText(Path.Combine(logs, "jaldatec-20260502.log"), "today");
        File.WriteAllText(Path.Combine(logs, "jaldatec-20260501.log.1"), "yesterday");
        // The two jaldatec log files, including the rotated .log.1, must go in; other.txt must
        // not.
        File.WriteAllText(Path.Combine(logs, "other.txt"), "not ours");
        var info = SupportBundle.Info([("Plug-in", "JaldaTec 1.0")]);
        var path = SupportBundle.Create(logs, Path.Combine(_root, "out"), info, new DateTime(2026, 5, 2, 8, 30, 0));

        // The name is built from the given time as yyyyMMdd-HHmmss, so 08:30:00 gives the 083000
        // ending.
        Assert.Equal("JaldaTec-support-20260502-083000.zip", Path.GetFileName(path));
        using var zip = ZipFile.OpenRead(path);
        // info.txt comes first, followed by the logs under logs/ in name order.
        Assert.Equal(["info.txt", "logs/jaldatec-20260501.log.1", "logs/jaldatec-20260502.log"], zip.Entries.Select(e => e.FullName));
        using var text = new StreamReader(zip.Entries[0].Open());
        var head = text.ReadToEnd();
        // The given pairs come first as "key: value" lines, followed by the Rhino version, the log
        // directory and an indented list of assemblies.
        Assert.StartsWith("Plug-in: JaldaTec 1.0" + Environment.NewLine, head);
        Assert.Contains("Rhino: " + RhinoApp.Version + Environment.NewLine, head);
        Assert.Contains("LogDirectory: " + JaldaTecLog.LogDirectory + Environment.NewLine, head);
        Assert.Contains("  JaldaTec.Host.Rhino 1.0.0.0", head);
    }

    [Fact]
    public void OnlyTheNewestBundlesAreKept()
    {
        var outDir = Path.Combine(_root, "out");
        var start = new DateTime(2026, 5, 2, 8, 0, 0);
        // Four bundles a minute apart with keep: 2, made from a log folder that does not exist;
        // creating a bundle must not fail because of that.
        var made = Enumerable.Range(0, 4).Select(i => SupportBundle.Create(Path.Combine(_root, "no-logs"), outDir, "i", start.AddMinutes(i), keep: 2)).ToList();
        // The names sort by time, so sorting the files leaves only the last two that were made.
        Assert.Equal(made.Skip(2), Directory.GetFiles(outDir).Order());
    }
}
