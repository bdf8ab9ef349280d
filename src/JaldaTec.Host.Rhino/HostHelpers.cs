using System.Globalization;
using JaldaTec.Contracts;
using JaldaTec.Loader;

namespace JaldaTec.Host.Rhino;

/// <summary>Đọc số người dùng gõ (giá VND có dấu phân cách nghìn).</summary>
public static class NumberText
{
    /// <summary>
    /// Whitespace, '.' and ',' are all removed before parsing, so "2.000.000", "2,000,000" and "2
    /// 000 000" all give 2000000. Text with nothing parseable left returns fallback.
    /// </summary>
    public static int ParseInt(string text, int fallback)
    {
        var clean = new string((text ?? "").Where(c => !char.IsWhiteSpace(c) && c != '.' && c != ',').ToArray());
        return int.TryParse(clean, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    }
}

/// <summary>So sánh phiên bản dạng số chấm (1.2.10 &gt; 1.2.9); phần thiếu tính là 0.</summary>
public static class ModuleVersionText
{
    /// <summary>
    /// Returns the sign of the first differing part. Example: "v1.2.10" against "1.2.9" gives
    /// [1,2,10] against [1,2,9], so the result is positive. "1.2" equals "1.2.0".
    /// </summary>
    public static int Compare(string left, string right)
    {
        var a = Parts(left);
        var b = Parts(right);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var c = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    public static bool HasNewer(string candidate, string installed) => Compare(candidate, installed) > 0;

    /// <summary>
    /// Only the leading digits of each part count, so "3-beta" reads as 3 and "beta" reads as 0.
    /// Null or empty input gives a single 0.
    /// </summary>
    private static long[] Parts(string version) => (version ?? "").Trim().TrimStart('v', 'V').Split('.')
        .Select(p => long.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
}

/// <summary>Lệnh module đang chạy (tên, có chạy kiểu script không); trả lại lệnh trước khi xong.</summary>
public static class ModuleCommandRun
{
    public static (string Name, bool Scripted)? Current { get; private set; }

    /// <summary>
    /// Scopes nest. Dispose puts back whatever was current at Enter, so scopes must be disposed in
    /// reverse order of entering.
    /// </summary>
    public static IDisposable Enter(string commandName, bool scripted)
    {
        var previous = Current;
        Current = (commandName, scripted);
        return new Scope(() => Current = previous);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}

/// <summary>Cảnh báo khi JaldaTec.Contracts đang nạp không phải bản plug-in được build cùng.</summary>
public static class ContractsCheck
{
    public static void Run()
    {
        var loaded = typeof(IModuleTool).Assembly.GetName();
        // No warning is given when the plug-in does not reference the Contracts assembly by that
        // name.
        var built = typeof(ContractsCheck).Assembly.GetReferencedAssemblies()
            .FirstOrDefault(a => a.Name == loaded.Name);
        if (built != null && built.Version != loaded.Version)
            JaldaTecLog.Warn($"JaldaTec.Contracts đang nạp là {loaded.Version}, plug-in được build với {built.Version}.");
    }
}
