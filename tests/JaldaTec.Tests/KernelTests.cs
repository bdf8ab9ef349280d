/*
 * Perf gathers timing stats from every registered source through a dictionary kept in AppDomain
 * data, and UiText passes its strings through a replaceable Translate hook. Each test changes
 * process-wide state and restores it in finally: PerfTests under the Statics collection, and
 * UiTextTests under HostText, since the hook there reads HostText's language.
 */
using System.Collections.Concurrent;
using JaldaTec.Host.Rhino;
using JaldaTec.Kernel.Diagnostics;
using JaldaTec.Loader;
using Xunit;

namespace JaldaTec.Tests;

// Tests that change process-wide state share one collection and restore what they change.
[Collection("Statics")]
public class PerfTests
{
    [Fact]
    public void SnapshotAllCollectsThroughAppDomainRegistry()
    {
        _ = Perf.SourceName; // registers this copy
        var sources = (ConcurrentDictionary<string, Func<string, object?>>)AppDomain.CurrentDomain.GetData("JaldaTec.Perf.Sources")!;
        // The fake source answers only the snapshot verb. Its mean 5.0 is the 10.0 total over a
        // count of 2, and the one-element row is skipped instead of breaking the snapshot.
        sources["JaldaTec.Tools.Fake"] = verb => verb != "snapshot" ? null
            : new[] { new object[] { "JaldaTec.Tools.Fake", "fake", 2L, 10.0, 6.0 }, new object[] { "malformed" } };
        try
        {
            var fake = Assert.Single(Perf.SnapshotAll(), s => s.Source == "JaldaTec.Tools.Fake");
            Assert.Equal(("fake", 2L, 5.0), (fake.Label, fake.Count, fake.MeanMs));
        }
        finally { sources.TryRemove("JaldaTec.Tools.Fake", out _); }
    }

    [Fact]
    public void FormatShortensKernelSource()
    {
        // Format puts a header row starting with "source" first, and shortens "JaldaTec.Kernel" to
        // "Kernel".
        var lines = Perf.Format([new PerfStat("JaldaTec.Kernel", "load", 2, 3.0, 2.0)]);
        Assert.StartsWith("source", lines[0]);
        Assert.StartsWith("Kernel ", lines[1]);
    }
}

// UiText's hook and HostText's language are process-wide: in HostText's collection.
[Collection("HostText")]
public class UiTextTests
{
    /// <summary>
    /// The earlier hook is put back even when the check fails, so other tests keep the default
    /// translation.
    /// </summary>
    private static void WithTranslate(Func<string, string> translate, Action check)
    {
        var prior = UiText.Translate;
        UiText.Translate = translate;
        try { check(); }
        finally { UiText.Translate = prior; }
    }

    [Fact]
    public void PlugInHookTranslatesTheLoaderAndMarketStrings()
    {
        using var _ = new UiCulture("en-US");
        // With the hook set to HostText.L under en-US, loader strings come out in English from
        // HostText's table.
        WithTranslate(HostText.L, () => Assert.Equal("No module cache yet — a network connection is needed the first time.",
            UiText.L("Chưa có cache module — cần kết nối mạng lần đầu.")));
    }

    /// <summary>
    /// A hook that throws is caught, and the Vietnamese input is returned.
    /// </summary>
    [Fact]
    public void ThrowingCallbackFallsBackToVietnamese() =>
        WithTranslate(_ => throw new InvalidOperationException(), () => Assert.Equal("Xin chào", UiText.L("Xin chào")));
}
