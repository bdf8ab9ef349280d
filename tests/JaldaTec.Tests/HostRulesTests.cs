/*
 * Checks MarketItemText's Vietnamese wording of sale tiers, ownership and newer versions,
 * ModuleVersionText's comparison, and how JaldaTecConfig normalises the server address read from
 * an environment variable. The text tests switch to vi-VN with UiCulture, which puts the old
 * culture back when disposed. The config tests share the market collection, because MarketSession
 * reads the same variable.
 */
using JaldaTec.Host.Rhino;
using JaldaTec.Market;
using Xunit;

namespace JaldaTec.Tests;

[Collection("HostText")]
public class HostRulesTests
{
    [Fact]
    public void TiersListWhatIsOnSale()
    {
        using var _ = new UiCulture("vi-VN");
        // Tiers appear in the order trial, year, perpetual, with vi-VN digit grouping and the ₫
        // sign.
        var item = new MarketItem { TrialEnabled = true, TrialDays = 30, YearEnabled = true, PriceYear = 500_000, PerpetualEnabled = true, PricePerpetual = 2_000_000 };
        Assert.Equal("dùng thử 30 ngày, 1 năm 500.000 ₫, vĩnh viễn 2.000.000 ₫", MarketItemText.DescribeTiers(item));
        // A used trial drops out just as a disabled tier does. When nothing is left, a fixed
        // phrase is shown.
        item.TrialUsed = true;
        item.YearEnabled = false;
        Assert.Equal("vĩnh viễn 2.000.000 ₫", MarketItemText.DescribeTiers(item));
        item.PerpetualEnabled = false;
        Assert.Equal("chưa có gói nào", MarketItemText.DescribeTiers(item));
    }

    [Theory]
    [InlineData(true, false, false, "Đã sở hữu — đến 15/03/2027")]
    [InlineData(true, true, true, "Đã sở hữu — vĩnh viễn")]
    [InlineData(false, true, true, "Đã hết hạn")]
    [InlineData(false, false, true, "Miễn phí")]
    [InlineData(false, false, false, "Chưa mua")]
    public void OwnershipSaysTheFirstThatHolds(bool licensed, bool expired, bool free, string text)
    {
        // Licence wins, then expiry, then free, then not bought. A licensed row without an end
        // date, as the expired rows here are, reads as permanent.
        using var _ = new UiCulture("vi-VN");
        var item = new MarketItem { Licensed = licensed, Expired = expired, IsFree = free };
        if (!expired) item.ExpiresAt = new DateTime(2027, 3, 15, 12, 0, 0, DateTimeKind.Utc); // expired rows: no end date
        Assert.Equal(text, MarketItemText.DescribeOwnership(item));
    }

    [Theory]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("1.0", "1", 0)]
    [InlineData("v2", "1.9.9", 1)]
    [InlineData("1.2.3-beta", "1.2.4", -1)]
    public void VersionsCompareByNumber(string left, string right, int sign)
    {
        // Parts compare as numbers, so 1.10 beats 1.9. A missing part equals zero, a leading v is
        // ignored, and the -beta build sorts below 1.2.4. Both directions are checked so the
        // comparison is antisymmetric.
        Assert.Equal(sign, Math.Sign(ModuleVersionText.Compare(left, right)));
        Assert.Equal(-sign, Math.Sign(ModuleVersionText.Compare(right, left)));
        // HasNewerVersion is true exactly when the item's version is above the given one.
        Assert.Equal(sign > 0, MarketItemText.HasNewerVersion(new MarketItem { Version = left }, right));
    }

    [Fact]
    public void NoVersionIsNeverNewer()
    {
        // An empty given version and an item with no version both answer false.
        Assert.False(MarketItemText.HasNewerVersion(new MarketItem { Version = "2.0" }, ""));
        Assert.False(MarketItemText.HasNewerVersion(new MarketItem(), "1.0"));
    }
}

// The server address comes from an environment variable that MarketSession also reads.
[Collection(MarketCollection.Name)]
public class JaldaTecConfigTests
{
    private const string Variable = "XTOOL_LICENSE_SERVER_URL";

    /// <summary>
    /// A missing scheme gets https and a trailing slash is dropped. The scheme is lowercased and
    /// the path and query are cut. A scheme other than http or https gives the default.
    /// </summary>
    [Theory]
    [InlineData("server.example:8080/api/", "https://server.example:8080/api")]
    [InlineData(" HTTP://127.0.0.1:5000/?key=1 ", "http://127.0.0.1:5000")]
    [InlineData("ftp://server.example", JaldaTecConfig.DefaultServerUrl)]
    public void ServerUrlIsNormalised(string raw, string url)
    {
        // The variable is restored in finally so later tests in the collection see its old value.
        var old = Environment.GetEnvironmentVariable(Variable);
        Environment.SetEnvironmentVariable(Variable, raw);
        try { Assert.Equal(url, JaldaTecConfig.ServerUrl); }
        finally { Environment.SetEnvironmentVariable(Variable, old); }
    }
}
