using System.Net.Http;
using System.Text.Json;
using JaldaTec.Loader;
using Rhino;

namespace JaldaTec.Host.Rhino;

/// <summary>
/// Kiểm tra + cập nhật bản JaldaTec qua Package Manager (yak) của Rhino: <see cref="CheckAsync"/> chỉ
/// đọc máy chủ gói xem có bản mới hơn cái đang chạy không; <see cref="OpenPackageManager"/> mở Package Manager.
/// </summary>
internal static class UpdateService
{
    internal sealed class UpdateInfo
    {
        public string Version { get; set; } = "";
        public string Notes { get; set; } = "";
        public bool Mandatory { get; set; }
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>Hỏi máy chủ gói Rhino xem có bản JaldaTec mới hơn cái đang chạy không. null khi vẫn mới nhất
    /// hoặc không hỏi được (không có mạng, máy chủ đổi API, mất quá 12 giây): JaldaTec chạy ở máy không nối mạng
    /// là chuyện thường, lỗi ở đây không được phép làm JaldaTec hỏng.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var installed = JaldaTecPlugIn.Instance?.Version ?? "";
        if (string.IsNullOrWhiteSpace(installed)) return null;
        var server = await ReadLatestVersionAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(server)) return null;
        if (!ModuleVersionText.HasNewer(server, installed)) return null;
        // Bản này người dùng đã chọn bỏ qua.
        if (string.Equals(JaldaTecConfig.SkippedVersion, server, StringComparison.OrdinalIgnoreCase)) return null;
        return new UpdateInfo { Version = server, Notes = HostText.L("cập nhật qua Package Manager") };
    }

    /// <summary>Máy chủ gói Rhino trả JSON các phiên bản của gói — quét chung, lấy mọi chuỗi giống số
    /// phiên bản rồi lấy lớn nhất.</summary>
    private static async Task<string?> ReadLatestVersionAsync()
    {
        try
        {
            var url = "https://yak.rhino3d.com/versions/" + Uri.EscapeDataString(JaldaTecConfig.YakPackageName);
            var body = await Http.GetStringAsync(url).ConfigureAwait(false);
            var found = new List<string>();
            using (var doc = JsonDocument.Parse(body)) CollectVersionStrings(doc.RootElement, found, 0);
            string? latest = null;
            foreach (var v in found)
                if (latest is null || ModuleVersionText.Compare(v, latest) > 0) latest = v;
            return latest;
        }
        catch (Exception ex)
        {
            JaldaTecLog.Warn("Không hỏi được máy chủ gói Rhino: " + ex.Message);
            return null;
        }
    }

    private static void CollectVersionStrings(JsonElement element, List<string> into, int depth)
    {
        if (depth > 6) return;
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                var text = element.GetString();
                if (LooksLikeVersion(text)) into.Add(text!);
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray()) CollectVersionStrings(item, into, depth + 1);
                break;
            case JsonValueKind.Object:
                foreach (var prop in element.EnumerateObject()) CollectVersionStrings(prop.Value, into, depth + 1);
                break;
        }
    }

    /// <summary>Dãy số + chấm, bắt đầu bằng số và có ít nhất một chấm — tên gói, platform hay chuỗi
    /// khác đi qua thì không phải số phiên bản.</summary>
    private static bool LooksLikeVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        if (!char.IsDigit(t[0]) || t.IndexOf('.') < 0) return false;
        foreach (var c in t) if (!char.IsDigit(c) && c != '.') return false;
        return true;
    }

    public static void OpenPackageManager()
    {
        try { RhinoApp.RunScript("_PackageManager", false); }
        catch (Exception ex)
        {
            JaldaTecLog.Warn("Không mở được Package Manager: " + ex.Message);
            RhinoApp.WriteLine(HostText.L("JaldaTec: hãy gõ lệnh PackageManager rồi tìm \"JaldaTec\" để cập nhật."));
        }
    }
}
