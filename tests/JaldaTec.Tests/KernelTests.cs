using System.Collections.Concurrent;
using JaldaTec.Kernel.Diagnostics;
using JaldaTec.Loader;
using Xunit;

namespace JaldaTec.Tests;

// Tests that change process-wide state share one collection and restore what they change.
[Collection("Statics")]
public class PerfTests
{
    [Fact]
    public void EnabledScopeRecords()
    {
        bool was = Perf.Enabled;
        Perf.SetEnabledAll(true);
        try
        {
            using (Perf.Scope("tests.scope")) { }
            Assert.Contains(Perf.Snapshot(), s => s.Label == "tests.scope" && s.Count >= 1 && s.Source == "JaldaTec.Kernel");
        }
        finally { Perf.SetEnabledAll(was); }
    }

    [Fact]
    public void SnapshotAllCollectsThroughAppDomainRegistry()
    {
        _ = Perf.SourceName; // registers this copy
        var sources = (ConcurrentDictionary<string, Func<string, object?>>)AppDomain.CurrentDomain.GetData("JaldaTec.Perf.Sources")!;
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
        var lines = Perf.Format([new PerfStat("JaldaTec.Kernel", "load", 2, 3.0, 2.0)]);
        Assert.StartsWith("source", lines[0]);
        Assert.StartsWith("Kernel ", lines[1]);
    }
}

[Collection("Statics")]
public class UiTextTests
{
    private static void WithTranslate(Func<string, string> translate, Action check)
    {
        var prior = UiText.Translate;
        UiText.Translate = translate;
        try { check(); }
        finally { UiText.Translate = prior; }
    }

    [Fact]
    public void TranslateCallbackIsUsed() =>
        WithTranslate(s => "en:" + s, () => Assert.Equal("en:Xin chào", UiText.L("Xin chào")));

    [Fact]
    public void ThrowingCallbackFallsBackToVietnamese() =>
        WithTranslate(_ => throw new InvalidOperationException(), () => Assert.Equal("Xin chào", UiText.L("Xin chào")));
}
