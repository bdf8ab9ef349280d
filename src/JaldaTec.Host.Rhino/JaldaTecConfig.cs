using System;
using Microsoft.Win32;

namespace JaldaTec.Host.Rhino;

/// <summary>
/// Cau hinh JaldaTec: duong dan may chu license, email nguoi mua, tuy chon giao dien.
/// Luu trong registry cua nguoi dung hien tai.
/// </summary>
internal static class JaldaTecConfig
{
    public const string ProductId = "jaldatec";
    private const string RegistryPath = @"HKEY_CURRENT_USER\Software\JaldaTec";

    // Khoa registry dung chung cua ca bo XTool: chi DOC, khong ghi, de mot Host khong
    // am tham doi dia chi may chu cua Host khac.
    private const string SharedRegistryPath = @"HKEY_CURRENT_USER\Software\XTool\License";
    public const string DefaultServerUrl = "https://license-server.example";
    private const string EnvironmentName = "XTOOL_LICENSE_SERVER_URL";

    // Ma goi Yak cua JaldaTec — giu nguyen khi doi ten host.
    public const string YakPackageName = "jaldatec";

    /// <summary>
    /// URL may chu. Thu tu uu tien: bien moi truong ->
    /// registry dung chung cua ca bo (ServerUrl) -> registry rieng cua JaldaTec (LicenseServerUrl) ->
    /// mac dinh. Doc lai moi lan, de doi URL khong can khoi dong lai Rhino.
    /// </summary>
    public static string ServerUrl
    {
        get
        {
            string? raw = Environment.GetEnvironmentVariable(EnvironmentName);
            // A whitespace-only variable counts as unset, so lookup falls through to the shared
            // registry key.
            if (string.IsNullOrWhiteSpace(raw))
                raw = Registry.GetValue(SharedRegistryPath, "ServerUrl", null)?.ToString();    // dùng chung cả bộ Host trước
            if (string.IsNullOrWhiteSpace(raw))
                raw = Registry.GetValue(RegistryPath, "LicenseServerUrl", null)?.ToString();   // fallback riêng cũ của JaldaTec
            return Normalize(raw);
        }
    }

    /// <summary>
    /// Chuan hoa URL: rong thi dung mac dinh, thieu scheme thi them https, khong phai
    /// http/https thi tra ve mac dinh; bo query va dau '/' cuoi.
    /// </summary>
    private static string Normalize(string? value)
    {
        string clean = (value ?? "").Trim();
        if (string.IsNullOrWhiteSpace(clean))
            clean = DefaultServerUrl;
        // Input with no scheme, such as a bare host and port, is treated as https before parsing.
        if (!clean.Contains("://"))
            clean = "https://" + clean;
        // Any other scheme returns the default instead of the input.
        if (!Uri.TryCreate(clean, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return DefaultServerUrl;
        // Keeps scheme, host, port and path. Query and fragment are dropped, and every trailing
        // '/' is removed.
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>Email dang ky mua licence — o giao dien la "Email dang ky licence".</summary>
    public static string BuyerEmail
    {
        // A missing value yields the default "". The ?? covers GetValue returning null when the
        // key itself is absent.
        get { return Registry.GetValue(RegistryPath, "BuyerEmail", "")?.ToString() ?? ""; }
        // Registry.SetValue rejects null, so null is stored as an empty string.
        set { Registry.SetValue(RegistryPath, "BuyerEmail", value ?? ""); }
    }

    /// <summary>
    /// Nhãn tab chính xếp dọc hoặc ngang. Mặc định là ngang.
    /// </summary>
    public static bool VerticalTabHeaders
    {
        // Only the exact string "1" reads as true. A missing or any other value means horizontal.
        get { return Registry.GetValue(RegistryPath, "VerticalTabHeaders", "0")?.ToString() == "1"; }
        set { Registry.SetValue(RegistryPath, "VerticalTabHeaders", value ? "1" : "0"); }
    }

    /// <summary>
    /// Phien ban JaldaTec nguoi dung chon bo qua o cua so thong bao cap nhat.
    /// </summary>
    public static string SkippedVersion
    {
        get { return Registry.GetValue(RegistryPath, "SkippedVersion", "")?.ToString() ?? ""; }
        set { Registry.SetValue(RegistryPath, "SkippedVersion", value ?? ""); }
    }
}
