using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using JaldaTec.Loader;
using Rhino;

namespace JaldaTec.Host.Rhino;

/// <summary>
/// Gói "đính kèm khi báo lỗi". Một file ZIP: phần đầu info.txt (các dòng tầng trên đưa vào, bản Rhino,
/// HĐH, .NET, ngôn ngữ, các assembly JaldaTec đang nạp …) rồi nguyên các log JaldaTec trong thư mục log.
/// </summary>
internal static class SupportBundle
{
    public static string OutputDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldaTec", "support");

    /// <summary>Giữ tối đa bao nhiêu file gói hỗ trợ trong thư mục đầu ra — mỗi lần xuất lại một file mới,
    /// để mặc chúng chất đống thì cái nào cũng na ná nhau và chả biết cái nào mới.</summary>
    public const int Keep = 5;

    /// <summary>Tạo gói trong <paramref name="outDir"/>; trả về đường dẫn file.</summary>
    public static string Create(string logDir, string outDir, string info, DateTime now, int keep = Keep)
    {
        Directory.CreateDirectory(outDir);
        var baseName = "JaldaTec-support-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(outDir, baseName + ".zip");
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(outDir, $"{baseName}-{n}.zip");

        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(
                zip.CreateEntry("info.txt", CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                w.Write(info);
            if (Directory.Exists(logDir))
                foreach (var file in Directory.GetFiles(logDir, "jaldatec-*.log*").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    try
                    {
                        using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        var entry = zip.CreateEntry("logs/" + Path.GetFileName(file), CompressionLevel.Optimal);
                        // Dấu giờ = lúc ghi log: CreateEntry đánh ngày hiện tại cho mọi entry.
                        entry.LastWriteTime = File.GetLastWriteTime(file);
                        using var dst = entry.Open();
                        src.CopyTo(dst);
                    }
                    catch (IOException ex)
                    {
                        using var w = new StreamWriter(
                            zip.CreateEntry("logs/" + Path.GetFileName(file) + ".unreadable.txt").Open(), new UTF8Encoding(false));
                        w.Write(ex.Message);
                    }
        }
        Prune(outDir, keep);
        return path;
    }

    /// <summary>Giữ <paramref name="keep"/> gói mới nhất trong thư mục, xoá phần còn lại.</summary>
    private static void Prune(string outDir, int keep)
    {
        foreach (var old in new DirectoryInfo(outDir).GetFiles("JaldaTec-support-*.zip")
                 .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name, StringComparer.Ordinal).Skip(keep))
            try { old.Delete(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
    }

    /// <summary>Phần đầu của gói hỗ trợ (info.txt). <paramref name="head"/> là các dòng "Tên: giá trị"
    /// tầng trên biết (tên/phiên bản plug-in, ngôn ngữ giao diện hiện hành …).</summary>
    public static string Info(IEnumerable<(string Name, string Value)> head)
    {
        var s = new StringBuilder();
        foreach (var (name, value) in head) s.Append(name).Append(": ").AppendLine(value);
        s.Append("Rhino: ").AppendLine(Safe(() => RhinoApp.Version.ToString()));
        s.Append("OS: ").AppendLine(Environment.OSVersion.VersionString + (Environment.Is64BitProcess ? " x64" : ""));
        s.Append(".NET: ").AppendLine(RuntimeInformation.FrameworkDescription);
        s.Append("Culture: ").AppendLine(CultureInfo.CurrentUICulture.Name);
        s.Append("Time: ").AppendLine(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
        s.Append("LogDirectory: ").AppendLine(JaldaTecLog.LogDirectory);
        s.AppendLine();
        s.AppendLine("Loaded JaldaTec assemblies:");
        foreach (var line in AppDomain.CurrentDomain.GetAssemblies()
                     .Select(a => a.GetName())
                     .Where(n => n.Name != null && (n.Name.StartsWith("JaldaTec", StringComparison.Ordinal) || n.Name.StartsWith("ITool", StringComparison.Ordinal)))
                     .Select(n => "  " + n.Name + " " + n.Version)
                     .Distinct()
                     .OrderBy(x => x, StringComparer.Ordinal))
            s.AppendLine(line);
        return s.ToString();
    }

    /// <summary>Đọc một giá trị mà không để lỗi làm hỏng cả phần đầu gói.</summary>
    private static string Safe(Func<string> get)
    {
        try { return get(); }
        catch (Exception ex) { return "? (" + ex.GetType().Name + ")"; }
    }
}
