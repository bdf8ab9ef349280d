// Hosting of the JaldaTec server replacement (see Program.cs) and its catalogue, licence,
// billing, admin and payload endpoints. Publishing and seller endpoints are in Publishing.cs.
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JaldaTec.MarketServer;

public sealed class MarketServerOptions
{
    /// <summary>Folder for uploaded blobs, icons and payload zips. Default: --data, else {temp}/jaldatec-market.</summary>
    public string? DataFolder { get; set; }

    /// <summary>Admin password. Default: environment variable JALDATEC_MARKET_ADMIN_PASSWORD; empty = no admin.</summary>
    public string? AdminPassword { get; set; }

    /// <summary>Listening address, e.g. http://127.0.0.1:0. Default: --urls, else http://127.0.0.1:5080.</summary>
    public string? Urls { get; set; }
}

public static partial class MarketServerApp
{
    public const string AdminPasswordVariable = "JALDATEC_MARKET_ADMIN_PASSWORD";
    public const string DefaultUrl = "http://127.0.0.1:5080";
    private const string NoLicence = "Máy chủ thay thế JaldaTec không cấp license.";

    /// <summary>Builds the server (not started). Tests: Build(…), StartAsync(), read app.Urls, GetMarketState().</summary>
    public static WebApplication Build(string[] args, MarketServerOptions? options = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var urls = options?.Urls ?? builder.Configuration["urls"];
        builder.WebHost.UseUrls(string.IsNullOrWhiteSpace(urls) ? DefaultUrl : urls);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var data = options?.DataFolder ?? builder.Configuration["data"]
                   ?? Path.Combine(Path.GetTempPath(), "jaldatec-market");
        var admin = options?.AdminPassword ?? Environment.GetEnvironmentVariable(AdminPasswordVariable) ?? "";
        builder.Services.AddSingleton(new MarketState(data, admin));

        var app = builder.Build();
        MapMarket(app);
        MapPublishing(app);
        return app;
    }

    /// <summary>The in-memory state of a built server (MarkPaid, DataFolder).</summary>
    public static MarketState GetMarketState(this WebApplication app) => app.Services.GetRequiredService<MarketState>();

    internal static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    internal static IResult Message(string message) => Results.Json(new { message });

    private static void MapMarket(WebApplication app)
    {
        // ---- catalogue ----
        app.MapPost("/api/products/{productId}/market", (string productId, HttpRequest req, MarketState s) =>
        {
            var baseUrl = $"{req.Scheme}://{req.Host}";
            lock (s.Gate)
            {
                var modules = s.Modules.Values
                    .Where(m => string.Equals(m.ProductId, productId, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(m => CatalogueItem(m, s, baseUrl)).ToArray();
                return Results.Json(new { modules });
            }
        });

        app.MapGet("/api/products/{productId}/reviews", () =>
            Results.Json(new { count = 0, average = 0.0, mine = (object?)null, reviews = Array.Empty<object>() }));

        // ---- licences: always refused ----
        app.MapPost("/api/activate", () => Error(403, NoLicence));
        app.MapGet("/api/products/{productId}/modules", () => Error(403, NoLicence));
        app.MapPost("/api/products/{productId}/modules/{moduleId}/claim-trial", () => Error(403, NoLicence));
        app.MapPost("/api/products/{productId}/modules/{moduleId}/claim-free", () => Error(403, NoLicence));
        app.MapPost("/api/products/{productId}/reviews", () => Error(403, NoLicence + " Chỉ người có license mới được đánh giá."));

        // ---- billing: orders stay unpaid; only MarketState.MarkPaid pays them ----
        app.MapPost("/api/create-payment", (PaymentBody b, HttpRequest req, MarketState s) =>
        {
            lock (s.Gate)
            {
                if (!s.Modules.TryGetValue(MarketState.Key(b.ProductId ?? "", b.ModuleId ?? ""), out var m))
                    return Error(404, $"Không có module «{b.ModuleId}».");
                if (m.Discontinued) return Error(409, "Module đã ngừng bán.");
                if (m.Flag("isFree")) return Error(400, "Module miễn phí, không cần thanh toán.");
                if (!string.IsNullOrWhiteSpace(b.PromoCode)) return Error(400, "Mã khuyến mãi không hợp lệ.");
                var price = b.DurationDays == 0 ? (m.Flag("perpetualEnabled") ? m.Number("pricePerpetual") : -1)
                          : b.DurationDays == 365 ? (m.Flag("yearEnabled") ? m.Number("priceYear") : -1) : -1;
                if (price <= 0) return Error(400, $"Module không bán gói {b.DurationDays} ngày.");
                if (b.Amount != price) return Error(400, $"Số tiền {b.Amount} không khớp giá gói ({price}).");
                if (b.CancelOrderCode != 0 && s.Orders.TryGetValue(b.CancelOrderCode, out var old)
                    && old.PaidAt == null && old.MachineId == (b.MachineId ?? ""))
                    old.Cancelled = true;

                var now = DateTimeOffset.UtcNow;
                var order = new Order
                {
                    OrderCode = s.NewOrderCode(), ProductId = m.ProductId, ModuleId = m.ModuleId,
                    MachineId = b.MachineId ?? "", Email = b.Email ?? "", Amount = b.Amount,
                    DurationDays = b.DurationDays, CreatedAt = now, ExpiresAt = now.AddMinutes(15),
                };
                s.Orders[order.OrderCode] = order;
                var transfer = "JT" + order.OrderCode;
                return Results.Json(new
                {
                    orderCode = order.OrderCode, checkoutUrl = $"{req.Scheme}://{req.Host}/pay/{order.OrderCode}", amount = order.Amount,
                    qrCode = $"JALDATEC-STANDIN|{order.OrderCode}|{order.Amount}|{transfer}",
                    expiresAt = order.ExpiresAt, transferContent = transfer, status = order.Status,
                    hasBankDetails = false, bankName = (string?)null, accountNumber = (string?)null, accountName = (string?)null,
                });
            }
        });

        // The checkout page: shows the order; nothing on it pays (orders stay unpaid).
        app.MapGet("/pay/{orderCode:long}", (long orderCode, MarketState s) =>
        {
            lock (s.Gate)
            {
                if (!s.Orders.TryGetValue(orderCode, out var o)) return Error(404, $"Không có đơn {orderCode}.");
                return Results.Content($"<!DOCTYPE html><html><body><h1>Đơn {orderCode}</h1><p>Số tiền: {o.Amount} VND</p>"
                    + $"<p>Trạng thái: {o.Status}</p><p>Máy chủ thay thế không nhận thanh toán.</p></body></html>",
                    "text/html; charset=utf-8");
            }
        });

        app.MapPost("/api/promo/check", (PromoBody b) => Results.Json(new
        {
            valid = false, finalAmount = b.Amount, code = (b.Code ?? "").Trim(),
            message = string.IsNullOrWhiteSpace(b.Code) ? "Chưa nhập mã." : "Mã khuyến mãi không hợp lệ.",
        }));

        app.MapGet("/api/order-status/{orderCode:long}", (long orderCode, MarketState s) =>
        {
            lock (s.Gate)
            {
                if (!s.Orders.TryGetValue(orderCode, out var o)) return Error(404, $"Không có đơn {orderCode}.");
                return Results.Json(new
                {
                    orderCode, status = o.Status, paid = o.PaidAt != null, expired = o.Expired,
                    cancelled = o.Cancelled, amount = o.Amount,
                });
            }
        });

        app.MapPost("/api/order-cancel/{orderCode:long}", (long orderCode, HttpRequest req, MarketState s) =>
        {
            lock (s.Gate)
            {
                if (!s.Orders.TryGetValue(orderCode, out var o)) return Error(404, $"Không có đơn {orderCode}.");
                if (o.MachineId != req.Headers["X-Machine-Id"].ToString()) return Error(403, "Đơn này không phải của máy này.");
                if (o.PaidAt != null) return Error(409, "Đơn đã thanh toán, không huỷ được.");
                o.Cancelled = true;
                return Message($"Đã huỷ đơn {orderCode}.");
            }
        });

        // ---- admin (password in the body) ----
        app.MapPost("/api/admin/verify", (AdminBody b, MarketState s) => Results.Json(new { valid = s.IsAdmin(b.Password) }));

        app.MapPost("/api/admin/change-password", (PasswordBody b, MarketState s) =>
        {
            lock (s.Gate)
            {
                if (!s.IsAdmin(b.OldPassword)) return Error(401, "Mật khẩu chủ sàn hiện tại không đúng.");
                if ((b.NewPassword ?? "").Length < 6) return Error(400, "Mật khẩu mới cần ít nhất 6 ký tự.");
                s.AdminPassword = b.NewPassword!;
                return Message("Đã đổi mật khẩu chủ sàn (trong bộ nhớ của máy chủ thay thế).");
            }
        });

        app.MapPost("/api/payos/status", (AdminBody b, MarketState s) =>
        {
            if (!s.IsAdmin(b.Password)) return Error(401, "Sai tài khoản hoặc mật khẩu chủ sàn.");
            lock (s.Gate)
            {
                string From(string key) => s.PayOs.ContainsKey(key) ? "memory" : "none";
                var stale = s.Orders.Values.Where(o => o.Expired).OrderBy(o => o.CreatedAt).ToList();
                return Results.Json(new
                {
                    clientIdSet = s.PayOs.ContainsKey("clientId"), clientIdFrom = From("clientId"),
                    apiKeySet = s.PayOs.ContainsKey("apiKey"), apiKeyFrom = From("apiKey"),
                    checksumKeySet = s.PayOs.ContainsKey("checksumKey"), checkSumKeyFrom = From("checksumKey"),
                    keyCheck = "không kiểm tra (máy chủ thay thế không nối PayOS)",
                    webhookUrl = (string?)null, webhookEverCalled = false, webhookLastSeen = (string?)null,
                    staleOrderCount = stale.Count,
                    staleOrders = stale.Select(o => new { orderCode = o.OrderCode, amount = o.Amount, status = o.Status, email = o.Email }),
                });
            }
        });

        app.MapPost("/api/payos/config", (AdminBody b, MarketState s) =>
        {
            if (!s.IsAdmin(b.Password)) return Error(401, "Sai tài khoản hoặc mật khẩu chủ sàn.");
            lock (s.Gate)
            {
                foreach (var (key, value) in new[] { ("clientId", b.ClientId), ("apiKey", b.ApiKey), ("checksumKey", b.ChecksumKey) })
                    if (!string.IsNullOrWhiteSpace(value)) s.PayOs[key] = value.Trim();
            }
            return Message("Đã lưu cấu hình PayOS (chỉ trong bộ nhớ máy chủ thay thế).");
        });

        app.MapPost("/api/payos/confirm-webhook", (AdminBody b, MarketState s) => !s.IsAdmin(b.Password)
            ? Error(401, "Sai tài khoản hoặc mật khẩu chủ sàn.")
            : Results.Json(new { ok = false, url = b.Url, error = "Máy chủ thay thế không nối PayOS nên không đăng ký webhook." }));

        app.MapPost("/api/payos/reconcile", (AdminBody b, MarketState s) =>
        {
            if (!s.IsAdmin(b.Password)) return Error(401, "Sai tài khoản hoặc mật khẩu chủ sàn.");
            int pending;
            lock (s.Gate) pending = s.Orders.Values.Count(o => o.PaidAt == null && !o.Cancelled);
            return Results.Json(new
            {
                message = "Máy chủ thay thế không nối PayOS: không đơn nào được xác nhận.",
                checkedCount = pending, recoveredCount = 0, failed = 0,
            });
        });

        // ---- payloads: {data}/payloads/{id}/{version}.zip ----
        app.MapGet("/api/payloads/{id}/latest", (string id, MarketState s) =>
        {
            var folder = Path.Combine(s.DataFolder, "payloads", id);
            if (!MarketState.SafeSegment(id) || !Directory.Exists(folder)) return Error(404, $"Không có gói «{id}».");
            var latest = Directory.GetFiles(folder, "*.zip").Select(Path.GetFileNameWithoutExtension)
                .Where(MarketState.SafeSegment).Cast<string>()
                .Aggregate((string?)null, (best, v) => best == null || CompareVersions(v, best) > 0 ? v : best);
            if (latest == null) return Error(404, $"Không có gói «{id}».");
            var file = Path.Combine(folder, latest + ".zip");
            using var stream = File.OpenRead(file);
            var sha = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            return Results.Json(new { id, version = latest, sha256 = sha, size = new FileInfo(file).Length });
        });

        app.MapGet("/api/payloads/{id}/{version}/download", (string id, string version, MarketState s) =>
        {
            var file = Path.Combine(s.DataFolder, "payloads", id, version + ".zip");
            return MarketState.SafeSegment(id) && MarketState.SafeSegment(version) && File.Exists(file)
                ? Results.File(file, "application/zip", $"{id}-{version}.zip")
                : Error(404, $"Không có gói «{id}» bản {version}.");
        });
    }

    private static object CatalogueItem(ModuleEntry m, MarketState s, string baseUrl)
    {
        var current = m.Current;
        var seller = m.OwnerSellerId != null && s.Sellers.TryGetValue(m.OwnerSellerId, out var x) ? x : null;
        var isFree = m.Flag("isFree");
        bool trial = !isFree && m.Flag("trialEnabled"), year = !isFree && m.Flag("yearEnabled"), perpetual = !isFree && m.Flag("perpetualEnabled");
        int priceYear = m.Number("priceYear"), yearBefore = m.Number("priceYearBefore");
        int pricePerpetual = m.Number("pricePerpetual"), perpetualBefore = m.Number("pricePerpetualBefore");
        var contact = m.TextOrNull("contact");
        return new
        {
            id = m.ModuleId, name = m.Name,
            buttonName = m.TextOrNull("buttonName"), tabName = m.TextOrNull("tabName"), groupPath = m.TextOrNull("groupPath"),
            iconUrl = m.IconFile == null ? null
                : $"{baseUrl}/api/products/{Uri.EscapeDataString(m.ProductId)}/modules/{Uri.EscapeDataString(m.ModuleId)}/icon",
            description = m.TextOrNull("description"),
            version = current?.Version,
            versions = m.Versions.AsEnumerable().Reverse().Select(v => new
            {
                version = v.Version, createdAt = v.CreatedAt.UtcDateTime, releaseNotes = v.ReleaseNotes, isCurrent = v == current,
            }).ToArray(),
            hasVersionChoice = m.Versions.Count > 1,
            updatedAt = m.UpdatedAt.UtcDateTime,
            releaseNotes = current?.ReleaseNotes,
            licensed = false, expired = false, expiresAt = (DateTime?)null, daysLeft = (int?)null, trialUsed = false,
            isFree, discontinued = m.Discontinued,
            reviewsEnabled = !m.Fields.ContainsKey("reviewsEnabled") || m.Flag("reviewsEnabled"),
            showSale = (year && yearBefore > priceYear) || (perpetual && perpetualBefore > pricePerpetual),
            hasAnyTier = trial || year || perpetual,
            trialEnabled = trial, trialDays = m.Number("trialDays"),
            yearEnabled = year, priceYear, priceYearBefore = yearBefore,
            perpetualEnabled = perpetual, pricePerpetual, pricePerpetualBefore = perpetualBefore,
            author = m.TextOrNull("author"), publisher = m.TextOrNull("publisher"), sellerName = seller?.DisplayName,
            effectiveEmail = m.TextOrNull("supportEmail") ?? (contact?.Contains('@') == true ? contact : seller?.Email),
            supportEmail = m.TextOrNull("supportEmail"), contact,
            supportPhone = m.TextOrNull("supportPhone"), website = m.TextOrNull("website"),
            requirements = m.TextOrNull("requirements"), usage = m.TextOrNull("usage"), limitations = m.TextOrNull("limitations"),
            documentTypes = m.Text("documentTypes"), supportedDocuments = DocumentScope(m.Text("documentTypes")),
            size = current?.Size ?? 0, category = m.TextOrNull("category"), keywords = m.TextOrNull("keywords"),
        };
    }

    // documentTypes as sent by the upload: a number, or names (Model/Layout/Grasshopper/All/Any); blank = all.
    // Answered as the number of the plug-in's ModuleDocumentScope flags (Model 1, Layout 2, Grasshopper 4).
    private static int DocumentScope(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 7;
        if (int.TryParse(text, out var n)) return n;
        var scope = 0;
        foreach (var word in text.Split(new[] { ',', ';', '|', ' ', '+' }, StringSplitOptions.RemoveEmptyEntries))
            scope |= word.ToLowerInvariant() switch
            {
                "model" => 1, "layout" => 2, "grasshopper" or "gh" => 4, "all" or "any" => 7, _ => 0,
            };
        return scope;
    }

    // Version order as PayloadStore compares: 1.2.9 < 1.2.10; non-numeric parts compare as text.
    private static int CompareVersions(string left, string right)
    {
        var l = left.Split('.');
        var r = right.Split('.');
        for (var i = 0; i < Math.Max(l.Length, r.Length); i++)
        {
            var a = 0;
            var b = 0;
            if (i < l.Length && !int.TryParse(l[i], out a)) return string.CompareOrdinal(left, right);
            if (i < r.Length && !int.TryParse(r[i], out b)) return string.CompareOrdinal(left, right);
            if (a != b) return a > b ? 1 : -1;
        }
        return 0;
    }

    internal sealed record PaymentBody(string? Email, string? ProductId, string? ModuleId, string? MachineId,
        string? Description, int Amount, int DurationDays, string? PromoCode, long CancelOrderCode);

    internal sealed record PromoBody(string? ProductId, string? ModuleId, string? MachineId, string? Code, int Amount);

    internal sealed record AdminBody(string? Username, string? Password, bool DryRun, string? Url,
        string? ClientId, string? ApiKey, string? ChecksumKey);

    internal sealed record PasswordBody(string? OldPassword, string? NewPassword);
}
