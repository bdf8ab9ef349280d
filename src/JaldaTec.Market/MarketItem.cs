using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using JaldaTec.Contracts;
using JaldaTec.Loader;

namespace JaldaTec.Market
{
    /// <summary>JSON root of <c>/market</c>.</summary>
    public sealed class MarketResponse
    {
        /// <summary>
        /// Null when the JSON has no modules list.
        /// </summary>
        public MarketItem[]? Modules { get; set; }
    }

    /// <summary>One catalogue entry, as the server lists it (licence state is for this machine).</summary>
    public sealed class MarketItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? ButtonName { get; set; }
        public string? IconUrl { get; set; }
        public string? Description { get; set; }
        public string? TabName { get; set; }
        public string? GroupPath { get; set; }
        public string? Version { get; set; }
        public MarketItemVersion[]? Versions { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string? ReleaseNotes { get; set; }

        public bool Licensed { get; set; }
        public bool IsFree { get; set; }
        public bool Expired { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int? DaysLeft { get; set; }
        public bool Discontinued { get; set; }
        public bool ReviewsEnabled { get; set; }

        public bool TrialEnabled { get; set; }
        public int TrialDays { get; set; }
        public bool TrialUsed { get; set; }
        public bool YearEnabled { get; set; }
        public int PriceYear { get; set; }
        /// <summary>
        /// A "before" price at or below the current one shows no sale.
        /// </summary>
        public int PriceYearBefore { get; set; }
        public bool PerpetualEnabled { get; set; }
        public int PricePerpetual { get; set; }
        public int PricePerpetualBefore { get; set; }

        public string? Author { get; set; }
        public string? Publisher { get; set; }
        public string? SellerName { get; set; }
        public string? Contact { get; set; }
        public string? SupportEmail { get; set; }
        public string? SupportPhone { get; set; }
        public string? Website { get; set; }
        public string? Requirements { get; set; }
        public string? Usage { get; set; }
        public string? Limitations { get; set; }
        public string? Category { get; set; }
        public string? Keywords { get; set; }
        public long Size { get; set; }

        // Number (bit flags) or flag names ("Model, Layout").
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ModuleDocumentScope SupportedDocuments { get; set; } = ModuleDocumentScope.Any;

        /// <summary>More than one version to pick from.</summary>
        public bool HasVersionChoice => Versions != null && Versions.Length > 1;

        /// <summary>A "before" price sits above its current price.</summary>
        public bool ShowSale => PriceYearBefore > PriceYear || PricePerpetualBefore > PricePerpetual;

        /// <summary>At least one tier can be taken: a trial, or a priced year/perpetual tier.</summary>
        public bool HasAnyTier => TrialEnabled || (YearEnabled && PriceYear > 0) || (PerpetualEnabled && PricePerpetual > 0);

        /// <summary>Support e-mail, else the contact line.</summary>
        public string? EffectiveEmail => string.IsNullOrWhiteSpace(SupportEmail) ? Contact : SupportEmail;
    }

    /// <summary>One published version of a catalogue entry.</summary>
    public sealed class MarketItemVersion
    {
        public string Version { get; set; } = "";
        public DateTime? CreatedAt { get; set; }
        public bool IsCurrent { get; set; }
        public string? ReleaseNotes { get; set; }

        // Text of the version picker: "1.2.0  (04/06/2026) — mới nhất".
        public override string ToString()
        {
            // A blank version shows as "?", so no picker row is empty.
            var text = string.IsNullOrWhiteSpace(Version) ? "?" : Version.Trim();
            // Two spaces separate the version from its local date.
            if (CreatedAt.HasValue) text += "  (" + LocalDate(CreatedAt.Value) + ")";
            // Only the version marked current gets the suffix.
            return IsCurrent ? text + " — " + UiText.L("mới nhất") : text;
        }

        // Server times without a zone are UTC.
        internal static DateTime AsUtc(DateTime value)
            => value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value;

        // "dd/MM/yyyy" of a server time, in local time.
        internal static string LocalDate(DateTime value) => AsUtc(value).ToLocalTime().ToString("dd/MM/yyyy");
    }

    /// <summary>One purchasable tier picked on the detail page.</summary>
    public sealed class PurchaseTier
    {
        public string Label { get; set; } = "";
        public int Amount { get; set; }
        /// <summary>0 = perpetual, 365 = yearly.</summary>
        public int DurationDays { get; set; }
        public bool IsTrial { get; set; }
    }

    /// <summary>JSON answer of <c>/reviews</c>.</summary>
    public sealed class ModuleReviews
    {
        public int Count { get; set; }
        public double Average { get; set; }
        /// <summary>This machine's own review, null when it has not rated.</summary>
        public ModuleReview? Mine { get; set; }
        public ModuleReview[]? Reviews { get; set; }
    }

    /// <summary>One review.</summary>
    public sealed class ModuleReview
    {
        public int Stars { get; set; }
        public string? Comment { get; set; }
        public DateTime? CreatedAt { get; set; }

        /// <summary>"★★★☆☆".</summary>
        public string StarsText
        {
            get
            {
                // Clamping keeps the text at five characters and never hands new string a negative
                // count: 7 gives five full stars, -1 gives five empty ones.
                var n = Math.Clamp(Stars, 0, 5);
                return new string('★', n) + new string('☆', 5 - n);
            }
        }

        /// <summary>Local date of the review, "" when unknown.</summary>
        public string WhenText => CreatedAt.HasValue ? MarketItemVersion.LocalDate(CreatedAt.Value) : "";
    }

    /// <summary>Document scope as upload metadata and as text for people.</summary>
    public static class DocumentScopeMetadata
    {
        /// <summary>
        /// Every encoded value starts with this prefix.
        /// </summary>
        private const string Prefix = "RITOOLDOC:";

        /// <summary>
        /// This fixed order decides how Encode and Display list flags, whatever order the value was
        /// built in. Bits outside these three are never named.
        /// </summary>
        private static readonly ModuleDocumentScope[] Flags =
            { ModuleDocumentScope.Model, ModuleDocumentScope.Layout, ModuleDocumentScope.Grasshopper };

        /// <summary>"RITOOLDOC:Model,Layout"; "RITOOLDOC:None" for no document.</summary>
        public static string Encode(ModuleDocumentScope scope)
        {
            var names = Names(scope).ToList();
            // An empty list encodes as "RITOOLDOC:None", never as a bare prefix.
            return Prefix + (names.Count == 0 ? nameof(ModuleDocumentScope.None) : string.Join(",", names));
        }

        /// <summary>"Model, Layout"; a word for none and for all.</summary>
        public static string Display(ModuleDocumentScope scope)
        {
            // Only bits inside Any count. No such bit gives the "none" word; all of them give the
            // "all" word; anything else lists the names.
            if ((scope & ModuleDocumentScope.Any) == 0) return UiText.L("không loại nào");
            if ((scope & ModuleDocumentScope.Any) == ModuleDocumentScope.Any) return UiText.L("mọi loại tài liệu");
            // Each name goes through UiText.L before joining.
            return string.Join(", ", Names(scope).Select(UiText.L));
        }

        /// <summary>
        /// ToString of a single flag gives its member name, e.g. "Layout".
        /// </summary>
        private static IEnumerable<string> Names(ModuleDocumentScope scope) =>
            Flags.Where(flag => (scope & flag) != 0).Select(flag => flag.ToString());
    }
}
