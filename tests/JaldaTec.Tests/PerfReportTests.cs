using JaldaTec.Host.Rhino;
using JaldaTec.Kernel.Diagnostics;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.Runtime;
using Xunit;

namespace JaldaTec.Tests;

[Collection("Statics")]
public class PerfReportTests
{
    private sealed class HostPlugIn : PlugIn { }

    private static string Run(string script) => PlugInTests.Run(script).Output;

    [Fact]
    public void OnRecordsReportPrintsResetEmptiesOffStops()
    {
        var plugIn = new HostPlugIn();
        Assert.Equal(LoadReturnCode.Success, PlugInHost.LoadPlugIn(plugIn, new Command[] { new RIPerfReportCommand() }, out _));
        var was = Perf.Enabled;
        try
        {
            Run("_RIPerfReport On");
            using (Perf.Scope("tests.report")) { }
            var report = Run("_RIPerfReport Report");
            Assert.Contains(Perf.Format(Array.Empty<PerfStat>())[0], report);
            Assert.Contains("tests.report", report);

            Run("_RIPerfReport Reset");
            Assert.DoesNotContain("tests.report", Run("_RIPerfReport Report"));

            Run("_RIPerfReport Off");
            using (Perf.Scope("tests.off")) { }
            Assert.DoesNotContain(Perf.SnapshotAll(), s => s.Label == "tests.off");
        }
        finally
        {
            Perf.SetEnabledAll(was);
            PlugInHost.Shutdown(plugIn);
        }
    }
}
