using JaldaTec.Kernel.Diagnostics;
using JaldaTec.Loader;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace JaldaTec.Host.Rhino;

/// <summary>
/// Bảng thời gian đo của mọi phần JaldaTec (host và từng module): On / Off bật tắt đo,
/// Reset xoá số liệu, Report in bảng ra dòng lệnh và ghi vào nhật ký.
/// </summary>
public sealed class RIPerfReportCommand : Command
{
    public override string EnglishName => "RIPerfReport";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var option = "Report";
        var got = RhinoGet.GetString(HostText.L("Đo thời gian (On/Off/Reset/Report)"), false, ref option);
        if (got != Result.Success) return got;
        switch (option.Trim().ToLowerInvariant())
        {
            case "on":
            case "off":
                Perf.SetEnabledAll(option.Trim().Equals("on", StringComparison.OrdinalIgnoreCase));
                RhinoApp.WriteLine(Perf.Enabled ? HostText.L("JaldaTec: đã bật đo thời gian.") : HostText.L("JaldaTec: đã tắt đo thời gian."));
                return Result.Success;
            case "reset":
                Perf.ResetAll();
                RhinoApp.WriteLine(HostText.L("JaldaTec: đã xoá số liệu đo."));
                return Result.Success;
            case "report":
                var lines = Perf.Format(Perf.SnapshotAll());
                foreach (var line in lines) RhinoApp.WriteLine(line);
                JaldaTecLog.Info(HostText.L("Bảng thời gian JaldaTec:") + Environment.NewLine + string.Join(Environment.NewLine, lines));
                return Result.Success;
            default:
                RhinoApp.WriteLine(HostText.L("JaldaTec: lựa chọn không có: ") + option);
                return Result.Nothing;
        }
    }
}
