using System.Globalization;
using System.Text.Json;
using JaldaTec.Fab;
using JaldaTec.Kernel.Ui;

namespace JaldaTec.Host.Rhino;

/// <summary>
/// Chuỗi giao diện của host theo ngôn ngữ chọn bằng RILanguage (<see cref="PanelPrefs.Language"/>), chưa chọn thì
/// theo ngôn ngữ hiển thị của Windows (<see cref="CommandCatalog.LanguageFromLcid"/>).
/// Bảng dịch là file dữ liệu <c>Resources/HostText.json</c>: chuỗi tiếng Việt → [tiếng Anh, tiếng Nhật].
/// Thiếu tiếng Nhật thì dùng tiếng Anh, thiếu tiếng Anh thì giữ tiếng Việt.
/// </summary>
public static class HostText
{
    private static readonly Dictionary<string, string[]> Table = LoadTable();
    private static UiLanguage _language = ReadLanguage();

    /// <summary>Mã ngôn ngữ đang dùng: "vi", "en" hoặc "ja".</summary>
    public static string Code => _language switch
    {
        UiLanguage.En => "en",
        UiLanguage.Ja => "ja",
        _ => "vi",
    };

    /// <summary>Đọc lại ngôn ngữ (sau mỗi lệnh Rhino); phần Fab đi cùng.</summary>
    public static void Invalidate() => _language = ReadLanguage();

    /// <summary>Bản dịch của một chuỗi giao diện tiếng Việt.</summary>
    public static string L(string vi)
    {
        // Null is returned as is. A string missing from the table stays Vietnamese in every
        // language.
        if (_language == UiLanguage.Vi || vi is null || !Table.TryGetValue(vi, out var row)) return vi;
        // An empty English cell falls back to the Vietnamese source, and Japanese then falls back
        // to that result. Example: in Ja, the row ["Open", ""] gives "Open".
        var en = row.Length > 0 && !string.IsNullOrEmpty(row[0]) ? row[0] : vi;
        return _language == UiLanguage.Ja && row.Length > 1 && !string.IsNullOrEmpty(row[1]) ? row[1] : en;
    }

    /// <summary>
    /// Inline translation with no table lookup. An empty ja falls back to en, but an empty en is
    /// returned as is.
    /// </summary>
    public static string T(string vi, string en, string ja) => _language switch
    {
        UiLanguage.En => en,
        UiLanguage.Ja => string.IsNullOrEmpty(ja) ? en : ja,
        _ => vi,
    };

    /// <summary>Tên tab/nhóm đã lưu (tiếng Việt) hiển thị theo ngôn ngữ: tên gói sản phẩm theo gói, còn lại qua <see cref="L"/>.</summary>
    public static string LayoutName(string storedName) =>
        ProductPackages.ByStoredName(storedName)?.Text(_language) ?? L(storedName);

    private static UiLanguage ReadLanguage()
    {
        // A stored choice takes priority. Only when none is stored is the Windows UI culture used.
        var chosen = MarketSession.Prefs.Language;
        var language = chosen is null ? CommandCatalog.LanguageFromLcid(CultureInfo.CurrentUICulture.LCID) : CommandCatalog.ParseLanguage(chosen);
        // The Fab side is switched here, so every read of the language, including Invalidate,
        // keeps both in step.
        FabLang.Current = FabLang.Parse(language.ToString());
        return language;
    }

    private static Dictionary<string, string[]> LoadTable()
    {
        try
        {
            // The resource name is the default namespace plus file name. If it is renamed, the
            // stream is null and every string stays Vietnamese.
            using var stream = typeof(HostText).Assembly.GetManifestResourceStream("JaldaTec.Host.Rhino.HostText.json");
            if (stream != null)
                return JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream) ?? new();
        }
        catch (Exception ex)
        {
            Loader.JaldaTecLog.Warn("Đọc bảng dịch lỗi: " + ex.Message);
        }
        return new(StringComparer.Ordinal);
    }
}
