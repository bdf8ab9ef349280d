// Publishing, seller and storage endpoints of the JaldaTec server replacement (see Program.cs).
// Uploads keep the encrypted blob in {data}/blobs/{productId}/ and the metadata in memory.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace JaldaTec.MarketServer;

public static partial class MarketServerApp
{
    private static void MapPublishing(WebApplication app)
    {
        var modules = "/api/products/{productId}/modules/";

        app.MapPost(modules + "upload", async (string productId, HttpRequest req, MarketState s) =>
        {
            var (seller, denied) = Publisher(req, s);
            if (denied != null) return denied;
            if (!req.HasFormContentType) return Error(400, "Cần gửi multipart/form-data.");
            var form = await req.ReadFormAsync();
            if (form.Files["module"] is not { } blobPart || form.Files["manifest"] is not { } manifestPart)
                return Error(400, "Thiếu file module (.aes) hoặc manifest.");

            byte[] blob;
            using (var ms = new MemoryStream()) { await blobPart.CopyToAsync(ms); blob = ms.ToArray(); }
            Dictionary<string, string?> manifest;
            try
            {
                using var reader = new StreamReader(manifestPart.OpenReadStream());
                manifest = JsonSerializer.Deserialize<Dictionary<string, string?>>(await reader.ReadToEndAsync(),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new();
            }
            catch (JsonException) { return Error(400, "Manifest không phải JSON hợp lệ."); }
            string Manifest(string k) => manifest.FirstOrDefault(p => p.Key.Equals(k, StringComparison.OrdinalIgnoreCase)).Value ?? "";

            var moduleId = ((string?)form["moduleId"] is { Length: > 0 } fid ? fid : Manifest("moduleId")).Trim();
            if (!MarketState.SafeSegment(productId) || !MarketState.SafeSegment(moduleId))
                return Error(400, "Mã sản phẩm hoặc mã module không hợp lệ.");
            var (key, iv, sha) = (Manifest("key"), Manifest("iv"), Manifest("sha256").ToLowerInvariant());
            // The manifest's sha256 is that of the plain DLL: decrypt once to check the blob matches it.
            try
            {
                using var aes = Aes.Create();
                aes.Key = Convert.FromBase64String(key);
                var plain = aes.DecryptCbc(blob, Convert.FromBase64String(iv));
                if (Convert.ToHexString(SHA256.HashData(plain)).ToLowerInvariant() != sha)
                    return Error(400, "Blob giải mã ra không khớp sha256 trong manifest.");
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
            {
                return Error(400, "Không giải mã được blob bằng key/iv trong manifest: " + ex.Message);
            }

            lock (s.Gate)
            {
                if (!s.Modules.TryGetValue(MarketState.Key(productId, moduleId), out var m))
                {
                    m = new ModuleEntry { ProductId = productId, ModuleId = moduleId, OwnerSellerId = seller?.SellerId };
                    s.Modules[MarketState.Key(productId, moduleId)] = m;
                }
                else if (NotOwner(m, seller) is { } refused) return refused;

                foreach (var (field, value) in form)
                    if (field != "moduleId") m.Fields[field] = value.ToString().Trim();
                if (string.IsNullOrWhiteSpace(m.Text("name"))) m.Fields["name"] = Manifest("name");

                var version = m.Current;
                if (version == null || version.Sha256 != sha)
                {
                    var number = "1.0." + m.Versions.Count;
                    var file = $"{moduleId}-{number}.aes";
                    Directory.CreateDirectory(s.BlobFolder(productId));
                    File.WriteAllBytes(Path.Combine(s.BlobFolder(productId), file), blob);
                    version = new ModuleVersion(number, DateTimeOffset.UtcNow, ((string?)form["releaseNotes"])?.Trim(), file,
                                                blob.Length, sha, key, iv, Manifest("assemblyName"));
                    m.Versions.Add(version);
                }
                if (form.Files["icon"] is { Length: > 0 } icon)
                {
                    var iconFolder = Path.Combine(s.DataFolder, "icons", productId);
                    Directory.CreateDirectory(iconFolder);
                    m.IconFile = Path.Combine(iconFolder, moduleId + Path.GetExtension(icon.FileName));
                    using var output = File.Create(m.IconFile);
                    icon.CopyTo(output);
                }
                m.UpdatedAt = DateTimeOffset.UtcNow;
                return Results.Json(new { message = $"Đã đăng «{m.Name}» bản {version.Version}.", moduleId, version = version.Version, sha256 = sha });
            }
        });

        app.MapGet(modules + "{moduleId}/icon", (string productId, string moduleId, MarketState s) =>
        {
            string? file;
            lock (s.Gate) file = s.Modules.TryGetValue(MarketState.Key(productId, moduleId), out var m) ? m.IconFile : null;
            return file != null && File.Exists(file) ? Results.File(file, "application/octet-stream") : Error(404, "Module không có icon.");
        });

        app.MapPost(modules + "{moduleId}/update", async (string productId, string moduleId, HttpRequest req, MarketState s) =>
        {
            JsonDocument body;
            try { body = await JsonDocument.ParseAsync(req.Body); }
            catch (JsonException) { return Error(400, "Nội dung không phải JSON hợp lệ."); }
            using (body)
                return WithModule(req, s, productId, moduleId, m =>
                {
                    if (body.RootElement.ValueKind != JsonValueKind.Object) return Error(400, "Cần một đối tượng JSON.");
                    foreach (var p in body.RootElement.EnumerateObject())
                        if (!p.NameEquals("moduleId"))
                            m.Fields[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()!.Trim() : p.Value.GetRawText();
                    m.UpdatedAt = DateTimeOffset.UtcNow;
                    return Message($"Đã cập nhật «{m.Name}».");
                });
        });

        app.MapPost(modules + "{moduleId}/delete", (string productId, string moduleId, HttpRequest req, MarketState s) =>
            WithModule(req, s, productId, moduleId, m => { m.Discontinued = true; return Message($"Đã ngừng bán «{m.Name}»."); }));

        app.MapPost(modules + "{moduleId}/restore", (string productId, string moduleId, HttpRequest req, MarketState s) =>
            WithModule(req, s, productId, moduleId, m => { m.Discontinued = false; return Message($"Đã mở bán lại «{m.Name}»."); }));

        // Deletes (or with dryRun only counts) stored blobs that no module version references.
        app.MapPost("/api/products/{productId}/storage/cleanup", (string productId, AdminBody b, MarketState s) =>
        {
            if (!s.IsAdmin(b.Password)) return Error(401, "Sai tài khoản hoặc mật khẩu chủ sàn.");
            if (!MarketState.SafeSegment(productId)) return Error(400, "Mã sản phẩm không hợp lệ.");
            lock (s.Gate)
            {
                var used = s.Modules.Values.Where(m => m.ProductId.Equals(productId, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(m => m.Versions).Select(v => v.BlobFile).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var files = Directory.Exists(s.BlobFolder(productId)) ? Directory.GetFiles(s.BlobFolder(productId)) : Array.Empty<string>();
                var unused = files.Where(f => !used.Contains(Path.GetFileName(f))).ToList();
                var bytes = unused.Sum(f => new FileInfo(f).Length);
                if (!b.DryRun) unused.ForEach(File.Delete);
                return Results.Json(new
                {
                    dryRun = b.DryRun, deleteCount = unused.Count, freedMb = Math.Round(bytes / 1048576.0, 2),
                    keptCount = files.Length - unused.Count,
                });
            }
        });

        // ---- sellers: accounts in memory, enabled on registration ----
        app.MapPost("/api/seller/register", (RegisterBody b, MarketState s) =>
        {
            var id = (b.SellerId ?? "").Trim();
            var email = (b.Email ?? "").Trim();
            if (id.Length < 3 || !id.All(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.'))
                return Error(400, "Mã người bán cần ít nhất 3 ký tự: chữ, số, - _ .");
            if (!email.Contains('@')) return Error(400, "Email không hợp lệ.");
            if ((b.Password ?? "").Length < 6) return Error(400, "Mật khẩu cần ít nhất 6 ký tự.");
            lock (s.Gate)
            {
                if (s.Sellers.ContainsKey(id) || s.Sellers.Values.Any(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "Mã người bán hoặc email đã được đăng ký.");
                var seller = new Seller { SellerId = id, Email = email, DisplayName = string.IsNullOrWhiteSpace(b.DisplayName) ? id : b.DisplayName.Trim() };
                seller.SetPassword(b.Password!);
                s.Sellers[id] = seller;
            }
            return Message($"Đã đăng ký người bán «{id}». Tài khoản dùng được ngay.");
        });

        app.MapPost("/api/seller/login", (LoginBody b, MarketState s) =>
        {
            lock (s.Gate)
            {
                if (!s.Sellers.TryGetValue((b.SellerId ?? "").Trim(), out var seller) || !seller.CheckPassword(b.Password))
                    return Error(401, "Sai mã người bán hoặc mật khẩu.");
                var token = MarketState.NewToken();
                s.Tokens[token] = seller.SellerId;
                return Results.Json(new { token, sellerId = seller.SellerId, displayName = seller.DisplayName, ownerSharePercent = MarketState.OwnerSharePercent });
            }
        });

        app.MapPost("/api/seller/forgot-password", (ForgotBody b, MarketState s) =>
        {
            var who = (b.SellerIdOrEmail ?? "").Trim();
            lock (s.Gate)
            {
                var seller = s.Sellers.Values.FirstOrDefault(x => x.SellerId.Equals(who, StringComparison.OrdinalIgnoreCase)
                                                                 || x.Email.Equals(who, StringComparison.OrdinalIgnoreCase));
                if (seller != null)
                {
                    var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                    s.ResetCodes[code] = (seller.SellerId, DateTimeOffset.UtcNow.AddMinutes(30));
                    Console.WriteLine($"[MarketServer] Password reset code for seller '{seller.SellerId}' <{seller.Email}>: {code}");
                }
            }
            return Message("Nếu tài khoản tồn tại, mã đặt lại mật khẩu đã được gửi (máy chủ thay thế in mã ra console).");
        });

        app.MapPost("/api/seller/reset-password", (ResetBody b, MarketState s) =>
        {
            if ((b.NewPassword ?? "").Length < 6) return Error(400, "Mật khẩu mới cần ít nhất 6 ký tự.");
            lock (s.Gate)
            {
                var code = (b.Code ?? "").Trim();
                if (!s.ResetCodes.Remove(code, out var entry) || entry.Until < DateTimeOffset.UtcNow
                    || !s.Sellers.TryGetValue(entry.SellerId, out var seller))
                    return Error(400, "Mã đặt lại không đúng hoặc đã hết hạn.");
                seller.SetPassword(b.NewPassword!);
                foreach (var t in s.Tokens.Where(t => t.Value == seller.SellerId).Select(t => t.Key).ToList()) s.Tokens.Remove(t);
                return Message("Đã đặt lại mật khẩu. Hãy đăng nhập lại.");
            }
        });

        app.MapPost("/api/seller/change-password", (PasswordBody b, HttpRequest req, MarketState s) =>
            WithSeller(req, s, seller =>
            {
                if (!seller.CheckPassword(b.OldPassword)) return Error(401, "Mật khẩu hiện tại không đúng.");
                if ((b.NewPassword ?? "").Length < 6) return Error(400, "Mật khẩu mới cần ít nhất 6 ký tự.");
                seller.SetPassword(b.NewPassword!);
                foreach (var t in s.Tokens.Where(t => t.Value == seller.SellerId).Select(t => t.Key).ToList()) s.Tokens.Remove(t);
                var token = MarketState.NewToken();
                s.Tokens[token] = seller.SellerId;
                return Results.Json(new { message = "Đã đổi mật khẩu.", token });
            }));

        app.MapGet("/api/seller/payout", (HttpRequest req, MarketState s) => WithSeller(req, s, seller => Results.Json(new
        {
            payoutInfo = seller.PayoutInfo, ownerSharePercent = MarketState.OwnerSharePercent,
            unsettledVnd = SalesOf(s, seller).Sum(x => x.SellerCutVnd), payoutSchedule = (string?)null, payoutDay = 5,
        })));

        app.MapPost("/api/seller/payout", (PayoutBody b, HttpRequest req, MarketState s) => WithSeller(req, s, seller =>
        {
            seller.PayoutInfo = (b.PayoutInfo ?? "").Trim();
            return Message("Đã lưu thông tin nhận tiền.");
        }));

        app.MapGet("/api/seller/modules", (HttpRequest req, MarketState s) => WithSeller(req, s, seller => Results.Json(new
        {
            modules = s.Modules.Values.Where(m => m.OwnerSellerId == seller.SellerId).OrderBy(m => m.Name).Select(m => new
            {
                moduleId = m.ModuleId, name = m.Name, version = m.Current?.Version ?? "",
                status = m.Discontinued ? "DISCONTINUED" : "Đang bán",
                priceYear = m.Number("priceYear"), pricePerpetual = m.Number("pricePerpetual"),
                versions = m.Versions.Select(v => new { version = v.Version, createdAt = v.CreatedAt.UtcDateTime, reviewNote = (string?)null }),
            }).ToArray(),
        })));

        app.MapGet("/api/seller/sales", (HttpRequest req, MarketState s) => WithSeller(req, s, seller =>
        {
            var sales = SalesOf(s, seller);
            return Results.Json(new
            {
                totalSales = sales.Count, totalAmountVnd = sales.Sum(x => x.AmountVnd),
                totalSellerCutVnd = sales.Sum(x => x.SellerCutVnd), unsettledVnd = sales.Sum(x => x.SellerCutVnd), sales,
            });
        }));
    }

    // Sales of a seller = paid orders of the seller's modules (none unless a test marked an order paid).
    // Nothing is ever settled by this stand-in.
    private static List<Sale> SalesOf(MarketState s, Seller seller)
        => s.Orders.Values
            .Where(o => o.PaidAt != null && s.Modules.TryGetValue(MarketState.Key(o.ProductId, o.ModuleId), out var m)
                        && m.OwnerSellerId == seller.SellerId)
            .Select(o => new Sale(o.OrderCode, o.PaidAt!.Value.UtcDateTime, s.Modules[MarketState.Key(o.ProductId, o.ModuleId)].Name,
                                  o.DurationDays, o.Amount, o.Amount * (100 - MarketState.OwnerSharePercent) / 100, false))
            .OrderByDescending(x => x.SoldAt).ToList();

    private sealed record Sale(long OrderCode, DateTime SoldAt, string ModuleName, int DurationDays,
                               long AmountVnd, long SellerCutVnd, bool Settled);

    private static Seller? SellerOf(HttpRequest req, MarketState s)
    {
        var token = req.Headers["X-Seller-Token"].ToString();
        return token.Length > 0 && s.Tokens.TryGetValue(token, out var id) && s.Sellers.TryGetValue(id, out var seller) ? seller : null;
    }

    private static IResult WithSeller(HttpRequest req, MarketState s, Func<Seller, IResult> action)
    {
        lock (s.Gate)
            return SellerOf(req, s) is { } seller ? action(seller) : Error(401, "Chưa đăng nhập người bán hoặc phiên đã hết hạn.");
    }

    // Publishing rights: the admin password header, or a signed-in seller (own modules only).
    private static (Seller? Seller, IResult? Denied) Publisher(HttpRequest req, MarketState s)
    {
        if (s.IsAdmin(req.Headers["X-Admin-Password"].ToString())) return (null, null);
        lock (s.Gate)
            return SellerOf(req, s) is { } seller
                ? (seller, null)
                : (null, Error(401, "Cần mật khẩu chủ sàn hoặc đăng nhập người bán."));
    }

    private static IResult? NotOwner(ModuleEntry m, Seller? seller)
        => seller != null && m.OwnerSellerId != seller.SellerId ? Error(403, "Module này không thuộc tài khoản của bạn.") : null;

    private static IResult WithModule(HttpRequest req, MarketState s, string productId, string moduleId, Func<ModuleEntry, IResult> action)
    {
        var (seller, denied) = Publisher(req, s);
        if (denied != null) return denied;
        lock (s.Gate)
        {
            if (!s.Modules.TryGetValue(MarketState.Key(productId, moduleId), out var m)) return Error(404, $"Không có module «{moduleId}».");
            return NotOwner(m, seller) ?? action(m);
        }
    }

    internal sealed record RegisterBody(string? SellerId, string? Email, string? Password, string? DisplayName);

    internal sealed record LoginBody(string? SellerId, string? Password);

    internal sealed record ForgotBody(string? SellerIdOrEmail, string? TurnstileToken);

    internal sealed record ResetBody(string? Code, string? NewPassword);

    internal sealed record PayoutBody(string? PayoutInfo);
}
