/*
 * Checks that HostText and FabLang take their language from the current UI culture, translate
 * known Vietnamese strings through a table, and fall back for missing ones. UiCulture switches
 * CurrentUICulture and calls HostText.Invalidate so the cached language is read again, and
 * disposing it does the same for the culture it found.
 */
using System.Globalization;
using JaldaTec.Fab;
using JaldaTec.Host.Rhino;
using Xunit;

namespace JaldaTec.Tests;

/// <summary>Sets the UI culture and re-reads HostText's language for one test, then puts both back.</summary>
internal sealed class UiCulture : IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor body, so this captures the culture in
    /// effect before the switch.
    /// </summary>
    private readonly CultureInfo _old = CultureInfo.CurrentUICulture;

    public UiCulture(string name) => Use(new CultureInfo(name));

    public void Dispose() => Use(_old);

    private static void Use(CultureInfo culture)
    {
        CultureInfo.CurrentUICulture = culture;
        // Without Invalidate, HostText would keep answering in the language it read earlier.
        HostText.Invalidate();
    }
}

// HostText and FabLang are process-wide: every test that reads the language is in this collection.
[Collection("HostText")]
public class HostTextTests
{
    [Theory]
    [InlineData("vi-VN", "vi", FabLanguage.Vi)]
    [InlineData("ja-JP", "ja", FabLanguage.Ja)]
    [InlineData("en-US", "en", FabLanguage.En)]
    public void LanguageFollowsTheUiCulture(string culture, string code, FabLanguage fab)
    {
        using var _ = new UiCulture(culture);
        Assert.Equal(code, HostText.Code);
        Assert.Equal(fab, FabLang.Current);
    }

    /// <summary>
    /// A string missing from the table is shown unchanged in Vietnamese, even under Japanese.
    /// </summary>
    [Theory]
    [InlineData("vi-VN", "Xong", "Xong")]
    [InlineData("en-US", "Xong", "Done")]
    [InlineData("ja-JP", "Xong", "完了")]
    [InlineData("ja-JP", "Chuỗi chưa dịch", "Chuỗi chưa dịch")]
    public void TableTranslatesAndUnknownStaysVietnamese(string culture, string vi, string shown)
    {
        using var _ = new UiCulture(culture);
        Assert.Equal(shown, HostText.L(vi));
    }

    [Fact]
    public void JapaneseFallsBackToEnglish()
    {
        using var _ = new UiCulture("ja-JP");
        // An empty Japanese text falls back to the English one, and FabLang's two-text form does
        // the same under Japanese.
        Assert.Equal("Open", HostText.T("Mở", "Open", ""));
        Assert.Equal("Open", FabLang.T("Mở", "Open"));
    }

    /// <summary>
    /// Package tab names are translated per package, other names through the table, and a user's
    /// own name stays as stored.
    /// </summary>
    [Theory]
    [InlineData("en-US", "Tôn tấm", "Sheet Metal")]
    [InlineData("ja-JP", "Tôn tấm", "板金")]
    [InlineData("en-US", "Nhóm", "Group")]
    [InlineData("en-US", "Của tôi", "Của tôi")]
    public void LayoutNameShowsPackagesByPackageAndOthersByTable(string culture, string stored, string shown)
    {
        using var _ = new UiCulture(culture);
        Assert.Equal(shown, HostText.LayoutName(stored));
    }
}
