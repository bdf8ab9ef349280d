using System.Globalization;
using JaldaTec.Market;

namespace JaldaTec.Host.Rhino;

/// <summary>Chữ mô tả một mục của chợ khi kéo/thả và xem chi tiết: gói bán, quyền sở hữu, giá VND, bản mới.</summary>
public static class MarketItemText
{
    /// <summary>Các gói đang bán, vd "dùng thử 30 ngày, 1 năm 500.000 ₫, vĩnh viễn 2.000.000 ₫".</summary>
    public static string DescribeTiers(MarketItem item)
    {
        var tiers = new List<string>();
        // The trial tier stops being listed once the user has used it.
        if (item.TrialEnabled && !item.TrialUsed) tiers.Add(string.Format(HostText.L("dùng thử {0} ngày"), item.TrialDays));
        if (item.YearEnabled) tiers.Add(HostText.L("1 năm") + " " + FormatVnd(item.PriceYear));
        if (item.PerpetualEnabled) tiers.Add(HostText.L("vĩnh viễn") + " " + FormatVnd(item.PricePerpetual));
        return tiers.Count == 0 ? HostText.L("chưa có gói nào") : string.Join(", ", tiers);
    }

    public static string DescribeOwnership(MarketItem item)
    {
        // Order matters: a current licence wins over Expired, and Free/Not bought is shown only
        // when neither applies.
        if (item.Licensed)
            return item.ExpiresAt.HasValue
                ? string.Format(HostText.L("Đã sở hữu — đến {0:dd/MM/yyyy}"), item.ExpiresAt.Value.ToLocalTime())
                : HostText.L("Đã sở hữu — vĩnh viễn");
        if (item.Expired) return HostText.L("Đã hết hạn");
        return item.IsFree ? HostText.L("Miễn phí") : HostText.L("Chưa mua");
    }

    /// <summary>Số tiền VND kiểu ngân hàng Việt Nam: "2.000.000 ₫".</summary>
    public static string FormatVnd(int amount) => amount.ToString("N0", CultureInfo.GetCultureInfo("vi-VN")) + " ₫";

    /// <summary>
    /// Returns false when either version is blank, so an unknown version never shows as an update.
    /// </summary>
    public static bool HasNewerVersion(MarketItem item, string installedVersion) =>
        !string.IsNullOrWhiteSpace(installedVersion) && !string.IsNullOrWhiteSpace(item?.Version)
        && ModuleVersionText.HasNewer(item.Version, installedVersion);
}
