/*
 * Data shapes for the seller side of the market: the request that describes a module upload, and
 * the JSON answers for login, payout, the seller's modules with their versions, and sales. Only
 * SellerSale computes anything, turning its duration and settled flag into localized display text
 * through UiText.L; the rest hold values.
 */
using System;
using JaldaTec.Contracts;
using JaldaTec.Loader;

namespace JaldaTec.Market
{
    /// <summary>Input of <see cref="MarketClient.UploadModuleAsync"/>.</summary>
    public sealed class UploadModuleRequest
    {
        /// <summary>
        /// Defaults to an empty string rather than null, so a request built without a path still
        /// has a non-null value; nothing here checks that it points at a real file.
        /// </summary>
        public string DllPath { get; set; } = "";
        public string? IconPath { get; set; }
        public string? Name { get; set; }
        public string? ModuleId { get; set; }
        public string? Description { get; set; }
        public string? Usage { get; set; }
        public string? Requirements { get; set; }
        public string? Limitations { get; set; }
        public string? Category { get; set; }
        public string? Keywords { get; set; }
        public string? TabName { get; set; }
        public string? GroupPath { get; set; }
        public string? ButtonName { get; set; }
        public string? ReleaseNotes { get; set; }
        /// <summary>
        /// Defaults to Any, as MarketItem.SupportedDocuments does; DocumentScopeMetadata.Encode
        /// turns it into text such as RITOOLDOC:Model,Layout, or RITOOLDOC:None when no document
        /// flag is set.
        /// </summary>
        public ModuleDocumentScope SupportedDocuments { get; set; } = ModuleDocumentScope.Any;
        public bool IsFree { get; set; }
        public string? Author { get; set; }
        public string? Publisher { get; set; }
        public string? Contact { get; set; }
        public string? SupportEmail { get; set; }
        public string? SupportPhone { get; set; }
        public string? Website { get; set; }
        /// <summary>Blank: the encoded document scope is sent instead.</summary>
        public string? Command { get; set; }
        /// <summary>Decimal text.</summary>
        public string? Price { get; set; }
        /// <summary>
        /// These trial, yearly and perpetual fields mirror the tier fields of MarketItem; on the
        /// catalogue side, a year or perpetual tier counts only when it is enabled and its price is
        /// above zero.
        /// </summary>
        public bool TrialEnabled { get; set; }
        public int TrialDays { get; set; }
        public bool YearEnabled { get; set; }
        public int PriceYear { get; set; }
        public bool PerpetualEnabled { get; set; }
        public int PricePerpetual { get; set; }
    }

    /// <summary>JSON answer of <c>/api/seller/login</c>.</summary>
    public sealed class SellerSession
    {
        public string Token { get; set; } = "";
        public string SellerId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public double OwnerSharePercent { get; set; }
    }

    /// <summary>JSON answer of <c>GET /api/seller/payout</c>.</summary>
    public sealed class SellerPayout
    {
        public string? PayoutInfo { get; set; }
        public double OwnerSharePercent { get; set; }
        /// <summary>
        /// Amounts are whole VND held in long, as in SellerSales, while the prices on modules are
        /// int.
        /// </summary>
        public long UnsettledVnd { get; set; }
        /// <summary>Free text; blank means "on <see cref="PayoutDay"/> of each month".</summary>
        public string? PayoutSchedule { get; set; }
        /// <summary>
        /// Read as the day of the month only when PayoutSchedule is blank; nothing here checks its
        /// range.
        /// </summary>
        public int PayoutDay { get; set; }
    }

    /// <summary>JSON root of <c>/api/seller/modules</c>.</summary>
    public sealed class SellerModulesResponse
    {
        public SellerModule[]? Modules { get; set; }
    }

    /// <summary>One module of the signed-in seller.</summary>
    public sealed class SellerModule
    {
        public string Name { get; set; } = "";
        public string ModuleId { get; set; } = "";
        public string Version { get; set; } = "";
        /// <summary>Display text, or "DISCONTINUED".</summary>
        public string Status { get; set; } = "";
        public int PriceYear { get; set; }
        public int PricePerpetual { get; set; }
        public SellerModuleVersion[] Versions { get; set; } = Array.Empty<SellerModuleVersion>();
    }

    /// <summary>One uploaded version of a seller's module.</summary>
    public sealed class SellerModuleVersion
    {
        public string? ReviewNote { get; set; }
        public DateTime? CreatedAt { get; set; }
    }

    /// <summary>JSON answer of <c>/api/seller/sales</c>.</summary>
    public sealed class SellerSales
    {
        public int TotalSales { get; set; }
        public long TotalAmountVnd { get; set; }
        public long TotalSellerCutVnd { get; set; }
        public long UnsettledVnd { get; set; }
        public SellerSale[] Sales { get; set; } = Array.Empty<SellerSale>();
    }

    /// <summary>One paid order of the seller's modules.</summary>
    public sealed class SellerSale
    {
        /// <summary>
        /// Kept as read, with no UTC-to-local step such as the one MarketItemVersion.LocalDate
        /// applies to other server times.
        /// </summary>
        public DateTime SoldAt { get; set; }
        public string ModuleName { get; set; } = "";
        /// <summary>0 = perpetual, 365 = yearly, else a number of days.</summary>
        public int DurationDays { get; set; }
        public long AmountVnd { get; set; }
        public long SellerCutVnd { get; set; }
        /// <summary>The owner has paid the seller's cut out.</summary>
        public bool Settled { get; set; }

        /// <summary>
        /// Values other than 0 and 365 go to the last arm, which fills the localized format with
        /// the number: 30 gives the "{0} ngày" text with 30 in place of {0}.
        /// </summary>
        public string TierText => DurationDays switch
        {
            0 => UiText.L("Vĩnh viễn"),
            365 => UiText.L("Theo năm"),
            _ => string.Format(UiText.L("{0} ngày"), DurationDays),
        };

        public string SettledText => Settled ? UiText.L("Đã chuyển") : UiText.L("Chưa chuyển");
    }
}
