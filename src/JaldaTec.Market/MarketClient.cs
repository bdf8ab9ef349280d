using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JaldaTec.Contracts;
using JaldaTec.Loader;

namespace JaldaTec.Market
{
    /// <summary>
    /// Market side: talks to the license server — catalog, licenses, payments,
    /// module downloads and seller/admin publishing.
    /// </summary>
    public sealed class MarketClient
    {
        /// <summary>
        /// One HttpClient for every instance and call. Headers are therefore set per request, never
        /// on DefaultRequestHeaders. The 60-second timeout also bounds whole module downloads.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Case-insensitive so camelCase server fields bind to PascalCase properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Offline grace period: after this many days without a successful check,
        /// modules must not run until we get back online.
        /// </summary>
        public const int OfflineGraceDays = 7;

        private readonly string _serverUrl;
        private readonly string _productId;
        private readonly string _machineId;
        private readonly ModuleCacheStore _cache;

        // The last error from refreshing the module list, kept so the host can say
        // why it fell back to the cache instead of just "server unreachable".
        private Exception _lastRefreshError;

        /// <summary>Cache used for offline use.</summary>
        public ModuleCacheStore Cache => _cache;
        private readonly ModuleLoader _loader = new ModuleLoader();
        /// <summary>
        /// Keys are compared ignoring case, so an upper- or lower-case sha hex gives the same
        /// entry.
        /// </summary>
        private readonly Dictionary<string, ModuleLoader.ModuleRequirements> _scopeCache
            = new Dictionary<string, ModuleLoader.ModuleRequirements>(StringComparer.OrdinalIgnoreCase);
        private readonly object _scopeCacheLock = new object();

        /// <summary>LastStatus: brief status (truncated) for showing in a tooltip.</summary>
        public string LastStatus { get; private set; } = "";

        /// <summary>On-disk catalog (sha256 → module name/description) used to show
        /// something meaningful in offline or not-yet-warmed states.</summary>
        public ModuleManifestStore Manifests { get; } =
            new ModuleManifestStore(ModuleManifestStore.DefaultDirectory);

        /// <summary>
        /// Admin password. Set it when you want to change the server's license database.
        /// </summary>
        public string AdminPassword { get; set; } = "";

        /// <summary>
        /// Seller token from <see cref="SellerLoginAsync"/>. When set, it gives publishing,
        /// upload and deletion rights limited to that seller's own modules. When empty, the
        /// admin must use AdminPassword.
        /// </summary>
        public string SellerToken { get; set; } = "";

        public MarketClient(string serverUrl, string productId, string machineId)
        {
            // Trailing slashes are removed so "/api/..." paths never produce "//".
            _serverUrl = (serverUrl ?? throw new ArgumentNullException(nameof(serverUrl))).TrimEnd('/');
            _productId = productId ?? throw new ArgumentNullException(nameof(productId));
            _machineId = machineId ?? throw new ArgumentNullException(nameof(machineId));
            // The on-disk cache is per product. The machine id is checked on each load.
            _cache = new ModuleCacheStore(productId);
        }

        /// <summary>Fetches the full module catalog with prices, without requiring a license.</summary>
        public async Task<MarketItem[]> GetMarketAsync(CancellationToken ct = default)
        {
            var url = $"{_serverUrl}/api/products/{Uri.EscapeDataString(_productId)}/market";
            var body = JsonSerializer.Serialize(new { machineId = _machineId, productId = _productId });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"market failed: {(int)resp.StatusCode} {text}");
            // A reply with no modules gives an empty array, never null.
            return JsonSerializer.Deserialize<MarketResponse>(text, JsonOpts)?.Modules ?? Array.Empty<MarketItem>();
        }

        /// <summary>Activates a license as a fallback for when the background payment webhook hasn't arrived.</summary>
        public async Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey, string moduleId, CancellationToken ct = default)
        {
            var url = $"{_serverUrl}/api/activate";
            var body = JsonSerializer.Serialize(new
            {
                licenseKey = (licenseKey ?? "").Trim(),
                machineId = _machineId,
                productId = _productId,
                moduleId = (moduleId ?? "").Trim(),
            });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(TryReadError(text) ?? string.Format(UiText.L("Máy chủ trả về HTTP {0}."), (int)resp.StatusCode));
            return JsonSerializer.Deserialize<LicenseActivationResult>(text, JsonOpts)
                   ?? throw new InvalidOperationException(UiText.L("Máy chủ trả lời kích hoạt không đọc được."));
        }

        /// <summary>
        /// One module's reviews, asked for on behalf of this machine so the server can
        /// tell whether it has already rated the module.
        /// </summary>
        public async Task<ModuleReviews> GetReviewsAsync(string moduleId, CancellationToken ct = default)
        {
            var url = $"{_serverUrl}/api/products/{Uri.EscapeDataString(_productId)}/reviews" +
                      $"?moduleId={Uri.EscapeDataString(moduleId ?? "")}&machineId={Uri.EscapeDataString(_machineId)}";
            using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(TryReadError(text) ?? $"HTTP {(int)resp.StatusCode}");
            // A body of "null" gives an empty ModuleReviews rather than null.
            return JsonSerializer.Deserialize<ModuleReviews>(text, JsonOpts) ?? new ModuleReviews();
        }

        /// <summary>
        /// Submits a rating (stars, optional comment). Returns the server's own
        /// confirmation line.
        /// </summary>
        public async Task<string> PostReviewAsync(string moduleId, int stars, string comment, CancellationToken ct = default)
        {
            var url = $"{_serverUrl}/api/products/{Uri.EscapeDataString(_productId)}/reviews";
            var body = JsonSerializer.Serialize(new
            {
                machineId = _machineId,
                moduleId = moduleId ?? "",
                stars,
                comment = comment ?? "",
            });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(TryReadError(text) ?? $"HTTP {(int)resp.StatusCode}");
            // The server's "message" text is shown when present, otherwise a fixed confirmation.
            return TryReadMessage(text) ?? UiText.L("Đã ghi nhận đánh giá.");
        }

        /// <summary>Gets all modules in the current license and their download info, including URL and AES key.</summary>
        public Task<LicensedModule[]> GetLicensedModulesAsync(CancellationToken ct = default)
            => GetLicensedModulesAsync(null, ct);

        /// <summary>
        /// Gets the licensed modules, pinning a module's version when pinnedVersions[module name]
        /// is set. Used by GetRunnableModulesAsync to fetch the pinned download before caching it.
        /// GET + X-Machine-Id (+ X-Product-Id) headers + no-cache headers.
        /// </summary>
        public async Task<LicensedModule[]> GetLicensedModulesAsync(
            IReadOnlyDictionary<string, string> pinnedVersions, CancellationToken ct = default)
        {
            var url = $"{_serverUrl}/api/products/{Uri.EscapeDataString(_productId)}/modules";
            // Pins become one query value. Example: {"Foo":"1.2", " Bar ":"2.0"} gives
            // pin=Foo%3A1.2%2CBar%3A2.0. Entries with a blank name or version are dropped. If none
            // remain, no query string is added.
            if (pinnedVersions != null && pinnedVersions.Count > 0)
            {
                var pairs = new List<string>();
                foreach (var kv in pinnedVersions)
                {
                    if (!string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                        pairs.Add(kv.Key.Trim() + ":" + kv.Value.Trim());
                }
                if (pairs.Count > 0)
                    url += "?pin=" + Uri.EscapeDataString(string.Join(",", pairs));
            }
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-Machine-Id", _machineId);
            request.Headers.Add("X-Product-Id", _productId);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The license list must come from the server, never from a proxy or a local HTTP
            // cache.
            NoCache(request);
            using var resp = await Http.SendAsync(request, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"modules failed: {(int)resp.StatusCode} {text}");
            return JsonSerializer.Deserialize<LicensedResponse>(text, JsonOpts)?.Modules
                   ?? Array.Empty<LicensedModule>();
        }

        /// <summary>Creates a VietQR with amount. Returns a valid orderCode, QR text, and status.</summary>
        public async Task<PaymentInfo> CreatePaymentAsync(
            string email, string moduleId, int amount, string description = "",
            int durationDays = 0, CancellationToken ct = default, string promoCode = "", long cancelOrderCode = 0)
        {
            var url = $"{_serverUrl}/api/create-payment";
            var body = JsonSerializer.Serialize(new
            {
                email,
                productId = _productId,
                moduleId,
                machineId = _machineId,
                description,
                amount,
                durationDays,
                promoCode = promoCode ?? "",
                // Optional (0 = unused): the id of a still-unpaid order this request supersedes.
                cancelOrderCode,
            });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"create-payment failed: {(int)resp.StatusCode} {text}");
            return JsonSerializer.Deserialize<PaymentInfo>(text, JsonOpts) ?? new PaymentInfo();
        }

        /// <summary>
        /// Asks the server what a promo code would cost for this cart, without creating
        /// anything. Never throws — a network problem just means "can't tell right now".
        /// </summary>
        public async Task<PromoCheck> CheckPromoAsync(string code, string moduleId, int amount, CancellationToken ct = default)
        {
            try
            {
                var url = $"{_serverUrl}/api/promo/check";
                var body = JsonSerializer.Serialize(new
                {
                    productId = _productId,
                    moduleId,
                    machineId = _machineId,
                    code = code ?? "",
                    amount,
                });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
                var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // The status code is not checked here. Any body the server sends, error or not, is
                // read as a PromoCheck.
                return JsonSerializer.Deserialize<PromoCheck>(text, JsonOpts)
                       ?? new PromoCheck { Valid = false, FinalAmount = amount, Message = UiText.L("Máy chủ trả lời không đọc được.") };
            }
            catch (Exception ex)
            {
                // Every failure, cancellation included, reports "not valid" with the undiscounted
                // amount as the final price.
                return new PromoCheck
                {
                    Valid = false,
                    FinalAmount = amount,
                    Message = UiText.L("Không hỏi được máy chủ: ") + ex.Message,
                };
            }
        }

        /// <summary>
        /// Cancels an unpaid order the caller walked away from. The machine id goes in a
        /// header. Never throws: this is best-effort.
        /// </summary>
        public async Task CancelOrderAsync(long orderCode, CancellationToken ct = default)
        {
            try
            {
                var url = $"{_serverUrl}/api/order-cancel/{orderCode}";
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.TryAddWithoutValidation("X-Machine-Id", _machineId);
                // The response is disposed unread, so the caller never learns whether the cancel
                // took effect.
                using var resp = await Http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch
            {
                // Best-effort. Deliberately ignored.
            }
        }

        /// <summary>Asks the server whether an order has been confirmed as paid.</summary>
        public async Task<OrderStatus> GetOrderStatusAsync(long orderCode, CancellationToken ct = default)
        {
            var url = $"{_serverUrl}/api/order-status/{orderCode}";
            using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"order-status failed: {(int)resp.StatusCode} {text}");
            return JsonSerializer.Deserialize<OrderStatus>(text, JsonOpts) ?? new OrderStatus();
        }

        /// <summary>
        /// Claims a module's trial period.
        /// </summary>
        public async Task<string> ClaimTrialAsync(string moduleId, string email = "", CancellationToken ct = default)
        {
            var url = $"{_serverUrl}/api/products/{Uri.EscapeDataString(_productId)}/modules/{Uri.EscapeDataString(moduleId)}/claim-trial";
            var body = JsonSerializer.Serialize(new
            {
                machineId = _machineId,
                email,
            });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(ExtractServerMessage(text, UiText.L("Không kích hoạt được bản dùng thử.")));
            return ExtractServerMessage(text, UiText.L("Đã kích hoạt bản dùng thử."));
        }

        /// <summary>Grants a module that has no price tag for free.</summary>
        public async Task ClaimFreeAsync(string moduleId, string email = "", CancellationToken ct = default)
        {
            var url  = $"{_serverUrl}/api/products/{Uri.EscapeDataString(_productId)}/modules/{Uri.EscapeDataString(moduleId)}/claim-free";
            var body = JsonSerializer.Serialize(new { machineId = _machineId, email });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            // The body is read only to build the error message.
            if (!resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                throw new InvalidOperationException($"claim-free failed: {(int)resp.StatusCode} {text}");
            }
        }

        /// <summary>Downloads and runs a single module if the server grants access.</summary>
        public async Task<ModuleResult> DownloadAndRunAsync(LicensedModule module, IModuleContext context, CancellationToken ct = default)
        {
            if (module == null) throw new ArgumentNullException(nameof(module));
            // The whole encrypted blob is held in memory and passed straight to the loader.
            // Nothing is written to the cache.
            var encrypted = await Http.GetByteArrayAsync(module.Url, ct).ConfigureAwait(false);
            return _loader.LoadAndRun(encrypted, module.Key, module.Iv, module.Sha256, context);
        }

        /// <summary>
        /// Primary host entry point: tries to download the full module list from the server;
        /// on success, the list is saved to the cache. If the server is unreachable,
        /// it uses the cache (via CachedRunnableModules).
        /// </summary>
        public Task<IReadOnlyList<CachedModule>> GetRunnableModulesAsync(CancellationToken ct = default)
            => GetRunnableModulesAsync(null, ct);

        /// <summary>
        /// As GetRunnableModulesAsync, but fetches the download per pinned version
        /// (pinnedVersions[module name]).
        /// </summary>
        public async Task<IReadOnlyList<CachedModule>> GetRunnableModulesAsync(
            IReadOnlyDictionary<string, string> pinnedVersions, CancellationToken ct = default)
        {
            try
            {
                var licensed = await GetLicensedModulesAsync(pinnedVersions, ct).ConfigureAwait(false);
                // LastStatus and the stored error are cleared only after the list is fetched and
                // the cache is refreshed. A failure in either step goes to the cache branch.
                var state = await RefreshCacheAsync(licensed, ct).ConfigureAwait(false);
                // A successful refresh clears a stale offline notice.
                LastStatus = "";
                _lastRefreshError = null;
                return state.Modules;
            }
            catch (Exception ex)
            {
                // A server refusal lands here just like a dead network does. Record the
                // real reason so the host can show what went wrong, then use the cache.
                JaldaTecLog.Warn($"Không lấy được danh sách module từ server ({ex.GetType().Name}: {ex.Message})"
                               + " — chuyển sang dùng cache.");
                // Stored before CachedRunnableModules runs, so the status it builds can include
                // this reason.
                _lastRefreshError = ex;
                return CachedRunnableModules(offlineBranch: true);
            }
        }

        /// <summary>
        /// Backup when the server is unreachable: returns the module list from the last cache.
        /// LastStatus is set so the host can show why items are missing from the list.
        /// </summary>
        public IReadOnlyList<CachedModule> CachedRunnableModules() => CachedRunnableModules(false);

        /// <summary>
        /// offlineBranch decides whether LastStatus is written. The public overload reads the cache
        /// without changing the status text.
        /// </summary>
        private IReadOnlyList<CachedModule> CachedRunnableModules(bool offlineBranch)
        {
            var cache = _cache.Load(_machineId);
            // A missing, empty or unreadable cache gives an empty list, never null.
            if (cache?.Modules == null || cache.Modules.Count == 0)
            {
                if (offlineBranch)
                    LastStatus = UiText.L("Chưa có cache module — cần kết nối mạng lần đầu.");
                return Array.Empty<CachedModule>();
            }

            // A cache written for another machine id is never served, even within the grace
            // period.
            if (!string.Equals(cache.MachineId, _machineId, StringComparison.OrdinalIgnoreCase))
            {
                if (offlineBranch)
                    LastStatus = UiText.L("Cache không khớp máy này.");
                return Array.Empty<CachedModule>();
            }

            // Whole and fractional days since the last successful refresh. Example: last check 5.5
            // days ago gives 5.5, which is within the 7-day limit and shows "2" days left (7 minus
            // 5). At 7.2 days every module is withheld until a refresh succeeds. Exactly 7.0 is
            // still allowed.
            var daysOffline = (DateTime.UtcNow - cache.LastOnlineCheckUtc).TotalDays;
            if (daysOffline > OfflineGraceDays)
            {
                if (offlineBranch)
                    LastStatus = string.Format(UiText.L("Quá {0} ngày offline — hãy kết nối mạng để kiểm tra license."), OfflineGraceDays);
                return Array.Empty<CachedModule>();
            }

            var reason = _lastRefreshError == null
                ? ""
                : string.Format(UiText.L(" Lý do: {0} — {1}"), _lastRefreshError.GetType().Name, _lastRefreshError.Message);
            if (offlineBranch)
                LastStatus = string.Format(UiText.L("Chạy offline (còn {0} ngày)."), Math.Max(0, OfflineGraceDays - (int)daysOffline)) + reason;
            return cache.Modules;
        }

        /// <summary>
        /// Deferred read: the file is only read if the loader asks for the bytes. A null File reads
        /// "".
        /// </summary>
        private Func<byte[]> Blob(CachedModule module)
        {
            return () => _cache.ReadBlob(module.File ?? string.Empty);
        }

        /// <summary>
        /// Loads and runs a cached module as it was last downloaded from the server.
        /// Used when the server is offline but the module's AES file has already been cached.
        /// </summary>
        public ModuleResult RunFromCache(CachedModule module, IModuleContext context)
        {
            if (module == null) throw new ArgumentNullException(nameof(module));
            // Checked first so a missing blob becomes a failed result rather than an exception
            // from the loader.
            if (!_cache.BlobExists(module.File))
                return ModuleResult.Fail(UiText.L("Blob chưa có trong cache: ") + module.Name);
            return _loader.LoadAndRun(Blob(module), module.Key, module.Iv, module.Sha256, context);
        }

        /// <summary>
        /// Runs a specific command of a cached module, identified by <paramref name="commandId"/>.
        /// </summary>
        public ModuleResult RunCommandFromCache(CachedModule module, string commandId, IModuleContext context)
        {
            if (module == null) throw new ArgumentNullException(nameof(module));
            if (!_cache.BlobExists(module.File))
                return ModuleResult.Fail(UiText.L("Blob chưa có trong cache: ") + module.Name);
            return _loader.LoadAndRunCommand(Blob(module), module.Key, module.Iv, module.Sha256, commandId, context);
        }

        /// <summary>
        /// Builds a module's tab page, or returns null when there is none or it cannot be built.
        /// </summary>
        public ModuleLoader.ModulePanel InspectPanel(CachedModule module, IModuleContext context)
        {
            if (module == null || context == null) return null;
            if (!_cache.BlobExists(module.File)) return null;
            // Fast path: the DLL is already loaded — reuse it instead of decrypting and
            // loading it a second time.
            if (_loader.TryInspectPanelLoaded(module.Sha256, out var cached)) return cached;
            try
            {
                return _loader.InspectPanel(Blob(module), module.Key, module.Iv, module.Sha256, context);
            }
            catch (Exception ex)
            {
                JaldaTecLog.Warn("Không dựng được giao diện tab của '" + module.Name + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Non-blocking: resolves the module's tab page only when its DLL is already in
        /// memory. out <c>panel</c> is null when the DLL has not been loaded yet.
        /// </summary>
        public bool TryPanelBuilt(CachedModule module, out ModuleLoader.ModulePanel panel)
        {
            panel = null;
            return module != null && _loader.TryInspectPanelLoaded(module.Sha256, out panel);
        }

        /// <summary>
        /// Reads the commands a module exports, or returns null when they cannot be read.
        /// </summary>
        public ModuleLoader.ModuleCommandSet InspectCommands(CachedModule module, IModuleContext context)
        {
            if (module == null || context == null) return null;
            if (!_cache.BlobExists(module.File)) return null;
            // Same reasoning as InspectPanel: reuse the already-loaded DLL when there is one.
            if (_loader.TryInspectCommandsLoaded(module.Sha256, context, out var cached)) return cached;
            try
            {
                return _loader.InspectCommands(Blob(module), module.Key, module.Iv, module.Sha256, context);
            }
            catch (Exception ex)
            {
                JaldaTecLog.Warn("Không đọc được lệnh của '" + module.Name + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Resolves a module's catalogue information.
        /// Checks in this order and stops at the first that answers:
        ///  1. a DLL already in memory (<see cref="ModuleLoader.TryDescribeLoaded"/>)
        ///  2. the on-disk manifest
        ///  3. loading the DLL, and caching the result for next time
        /// Returns null when nothing at all could be established.
        /// </summary>
        public ModuleLoader.ModuleDescription Describe(CachedModule module, IModuleContext context,
                                                       string language, bool useManifest = true)
        {
            if (module == null || context == null) return null;
            if (!_cache.BlobExists(module.File)) return null;

            // A description found in memory is also written to the scope cache and the manifest. A
            // manifest hit is returned as is and updates neither.
            if (_loader.TryDescribeLoaded(module.Sha256, context, out var fromMemory))
            {
                Remember(module, language, fromMemory);
                return fromMemory;
            }

            // useManifest false skips the disk copy, so the module itself is asked for fresh text.
            if (useManifest)
            {
                var m = Manifests.TryLoad(module.Sha256, language);
                if (m != null) return m.ToDescription();
            }

            try
            {
                var d = _loader.Describe(Blob(module), module.Key, module.Iv, module.Sha256, context);
                Remember(module, language, d);
                return d;
            }
            catch (Exception ex)
            {
                JaldaTecLog.Warn("Không đọc được mô tả module '" + module.Name + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The scope key is built exactly as in InspectRequirements. The two must stay identical or
        /// Describe and WarmUp will not seed the requirements cache. The return value is the
        /// manifest save result.
        /// </summary>
        private bool Remember(CachedModule module, string language, ModuleLoader.ModuleDescription d)
        {
            // Example: sha "ab12" with file "Foo.aes" gives "ab12|Foo.aes". With no file, the
            // module name stands in.
            var scopeKey = (module.Sha256 ?? "") + "|" + (module.File ?? module.Name ?? "");
            lock (_scopeCacheLock) _scopeCache[scopeKey] = d.Requirements;
            return Manifests.Save(ModuleManifest.From(module.Sha256 ?? "", language, d));
        }

        /// <summary>Loads a module in the background so the first command never pays the cost of decrypting the DLL.</summary>
        public Task<bool> PreloadAsync(CachedModule module)
        {
            // A module without a sha cannot be looked up as loaded, so it is not preloaded.
            if (module == null || string.IsNullOrEmpty(module.Sha256) || !_cache.BlobExists(module.File))
                return Task.FromResult(false);
            if (ModuleLoader.IsLoaded(module.Sha256)) return Task.FromResult(true);
            // The reader is built on the caller's thread. Only decrypting and loading run on the
            // thread pool.
            var blob = Blob(module);
            return Task.Run(() => _loader.Preload(blob, module.Key, module.Iv, module.Sha256));
        }

        /// <summary>
        /// Loads the module and reads its description <em>synchronously</em>, then writes
        /// its requirements and catalogue metadata to the scope cache and the on-disk manifest.
        /// Returns whether the manifest was saved.
        /// </summary>
        public bool WarmUp(CachedModule module, IModuleContext context, string language)
        {
            if (module == null || context == null || !_cache.BlobExists(module.File)) return false;
            try
            {
                // The loaded copy is reused when there is one. Otherwise the blob is decrypted and
                // loaded synchronously on the caller's thread.
                ModuleLoader.ModuleDescription d = _loader.TryDescribeLoaded(module.Sha256, context, out var loaded)
                    ? loaded
                    : _loader.Describe(Blob(module), module.Key, module.Iv, module.Sha256, context);
                return Remember(module, language, d);
            }
            catch (Exception ex)
            {
                JaldaTecLog.Warn("Nạp module '" + module.Name + "' lỗi: " + ex.Message);
                return false;
            }
        }

        public ModuleDocumentScope InspectDocumentScope(
            CachedModule module, ModuleDocumentScope fallback = ModuleDocumentScope.All)
        {
            return InspectRequirements(module, fallback).Documents;
        }

        /// <summary>
        /// Reads what a module requires from the host, cached per module file.
        /// </summary>
        public ModuleLoader.ModuleRequirements InspectRequirements(
            CachedModule module, ModuleDocumentScope fallback = ModuleDocumentScope.All)
        {
            if (module == null) throw new ArgumentNullException(nameof(module));
            // The fallback is not cached, so the probe runs again once the blob has been
            // downloaded.
            if (!_cache.BlobExists(module.File))
                return new ModuleLoader.ModuleRequirements { Documents = fallback };

            // sha + cache file name identify the blob the answer belongs to.
            var scopeKey = (module.Sha256 ?? "") + "|" + (module.File ?? module.Name ?? "");
            // The lock covers only dictionary reads and writes, not the probe. Two callers can
            // probe the same module at once, and the last write wins.
            lock (_scopeCacheLock)
            {
                if (_scopeCache.TryGetValue(scopeKey, out var cached)) return cached;
            }

            try
            {
                var result = _loader.InspectRequirements(
                    Blob(module), module.Key, module.Iv, module.Sha256);
                lock (_scopeCacheLock) _scopeCache[scopeKey] = result;
                return result;
            }
            catch (Exception ex)
            {
                // A scope probe must never cost the user a button on the bar: fall back
                // to the given scope.
                JaldaTecLog.Warn($"Không đọc được môi trường module '{module.Name}', "
                               + $"dùng metadata dự phòng: {ex.Message}");
                // Failures are not cached either, so every call retries the probe.
                return new ModuleLoader.ModuleRequirements { Documents = fallback };
            }
        }

        /// <summary>Refreshes the cached presentation copy without touching module bytes or expiry.</summary>
        public void UpdateCachedMarketMetadata(IEnumerable<MarketItem> marketItems)
        {
            if (marketItems == null) return;
            var cache = _cache.Load(_machineId);
            if (cache?.Modules == null || cache.Modules.Count == 0) return;
            // Items with a blank name are dropped. Names are compared case-insensitively, and the
            // first item with a given name wins.
            var byName = marketItems
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name))
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
            var changed = false;
            foreach (var module in cache.Modules)
            {
                if (!byName.TryGetValue(module.Name, out var published)) continue;
                // Unlike RefreshCacheAsync, a null published value clears the cached field to ""
                // here.
                module.TabName = published.TabName ?? "";
                module.GroupPath = published.GroupPath ?? "";
                module.ButtonName = published.ButtonName ?? "";
                module.IconUrl = published.IconUrl ?? "";
                module.Description = published.Description ?? "";
                changed = true;
            }
            // The cache file is rewritten only when at least one module matched a market item.
            if (changed) _cache.Save(cache, _machineId);
        }

        /// <summary>Deletes the local module cache so the next run is forced to re-download from the server.</summary>
        public void ClearCache()
        {
            _cache.Clear();
        }

        /// <summary>For each module the server grants access to, download its .aes blob and store it in the cache.</summary>
        private async Task<ModuleCacheState> RefreshCacheAsync(LicensedModule[] licensed, CancellationToken ct)
        {
            // The previous cache is read first so blobs whose sha still matches can be reused
            // instead of downloaded again.
            var previous = _cache.Load(_machineId);
            // The new state is built from scratch. A module the server no longer lists drops out
            // of the saved list. Stamping LastOnlineCheckUtc here restarts the offline grace
            // period.
            var state = new ModuleCacheState
            {
                MachineId = _machineId,
                LastOnlineCheckUtc = DateTime.UtcNow,
                Modules = new List<CachedModule>(),
            };

            foreach (var m in licensed)
            {
                // Entries without a URL, name, key or iv are skipped without a log line and do not
                // reach the cache.
                if (string.IsNullOrWhiteSpace(m.Url) || string.IsNullOrWhiteSpace(m.Name)
                    || string.IsNullOrWhiteSpace(m.Key) || string.IsNullOrWhiteSpace(m.Iv))
                    continue;

                // The cache file name comes from AssemblyName, or from Name when AssemblyName is
                // blank. Two modules that sanitize to the same name share one cache file.
                var fileName = ModuleCacheStore.Sanitize(
                    string.IsNullOrWhiteSpace(m.AssemblyName) ? m.Name : m.AssemblyName) + ".aes";

                // Reuse the cached blob when it is still the same build the server lists.
                var prior = previous?.Modules?.Find(x =>
                    string.Equals(x.File, fileName, StringComparison.OrdinalIgnoreCase));
                // A blob is reused only when the same file name, the same sha and the file on disk
                // all agree. A new sha from the server always forces a download.
                var reusable = prior != null
                    && string.Equals(prior.Sha256, m.Sha256, StringComparison.OrdinalIgnoreCase)
                    && _cache.BlobExists(fileName);
                if (!reusable)
                {
                    try
                    {
                        var bytes = await Http.GetByteArrayAsync(m.Url, ct).ConfigureAwait(false);
                        _cache.SaveBlob(fileName, bytes);
                        JaldaTecLog.Info($"Cập nhật module '{m.Name}': {(prior == null ? "(chưa có)" : "v" + Blank(prior.Version) + " sha " + Short(prior.Sha256))} -> v{Blank(m.Version)} sha {Short(m.Sha256)} ({bytes.Length} byte)");
                    }
                    catch (Exception ex)
                    {
                        // A module whose download fails must not take every other module
                        // with it: keep the copy already cached, if any, and go on.
                        JaldaTecLog.Warn($"Tải module '{m.Name}' hỏng ({ex.GetType().Name}: {ex.Message})"
                                       + " — giữ nguyên bản đang có, các module khác vẫn cập nhật.");
                        // The prior entry is kept with its old key, iv and sha, because those
                        // still match the blob left on disk. If there is no blob, the module is
                        // left out of this refresh. A cancelled token is caught here too, one
                        // module at a time.
                        if (prior != null && _cache.BlobExists(fileName))
                            state.Modules.Add(prior);
                        // Skipping the Add below keeps the new server key and sha from being
                        // paired with the old blob.
                        continue;
                    }
                }

                state.Modules.Add(new CachedModule
                {
                    Name = m.Name,
                    AssemblyName = m.AssemblyName,
                    File = fileName,
                    Key = m.Key,
                    Iv = m.Iv,
                    Sha256 = m.Sha256,
                    // Keep the last non-empty value so a listing that omits a presentation
                    // field does not erase what was learned before.
                    TabName = FirstNonEmpty(m.TabName, prior?.TabName),
                    GroupPath = FirstNonEmpty(m.GroupPath, prior?.GroupPath),
                    ButtonName = FirstNonEmpty(m.ButtonName, prior?.ButtonName),
                    IconUrl = FirstNonEmpty(m.IconUrl, prior?.IconUrl),
                    Description = FirstNonEmpty(m.Description, prior?.Description),
                    Version = FirstNonEmpty(m.Version, prior?.Version),
                    ExpiresAt = m.ExpiresAt,
                });
            }

            // Saved once, after the loop, so a refresh that throws before this point leaves the
            // previous cache and its timestamp in place.
            _cache.Save(state, _machineId);
            return state;
        }

        private static void NoCache(HttpRequestMessage request)
        {
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MustRevalidate = true,
            };
            request.Headers.Pragma.ParseAdd("no-cache");
        }

        /// <summary>
        /// Both headers go out when both are set. The server decides which one applies. Blank
        /// values are not sent.
        /// </summary>
        private void AddCredentials(HttpRequestMessage request)
        {
            if (!string.IsNullOrWhiteSpace(AdminPassword))
                request.Headers.TryAddWithoutValidation("X-Admin-Password", AdminPassword);
            if (!string.IsNullOrWhiteSpace(SellerToken))
                request.Headers.TryAddWithoutValidation("X-Seller-Token", SellerToken);
        }

        /// <summary>
        /// Blank optional fields are left out of the form entirely. Set values are trimmed.
        /// </summary>
        private static void AddIfSet(MultipartFormDataContent form, string field, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                form.Add(new StringContent(value.Trim(), Encoding.UTF8), field);
        }

        private static string TryReadError(string body) => TryReadField(body, "error");
        private static string TryReadMessage(string body) => TryReadField(body, "message");

        /// <summary>
        /// Returns null for a body that is not JSON, for a missing field, or for a field that is
        /// not a string.
        /// </summary>
        private static string TryReadField(string body, string field)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty(field, out var el)
                    && el.ValueKind == JsonValueKind.String)
                    return el.GetString();
            }
            catch (JsonException)
            {
            }
            return null;
        }

        // Returns the server's "error" text, else its "message" text, else the fallback.
        private static string ExtractServerMessage(string body, string fallback)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                foreach (var key in new[] { "error", "message" })
                    if (doc.RootElement.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String)
                        return el.GetString() ?? fallback;
            }
            catch (JsonException)
            {
            }
            return fallback;
        }

        private static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? "?" : value;

        /// <summary>
        /// Example: "0123456789abcdef" gives "01234567". A shorter sha is returned whole.
        /// </summary>
        private static string Short(string sha)
            => string.IsNullOrWhiteSpace(sha) ? "?" : sha.Substring(0, Math.Min(8, sha.Length));

        // First value that is not blank, trimmed; "" when all are blank.
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return "";
        }

        /// <summary>True when an Admin or a specific Seller has logged in and can publish.</summary>
        public bool HasPublishRights =>
            !string.IsNullOrWhiteSpace(AdminPassword) || !string.IsNullOrWhiteSpace(SellerToken);

        /// <summary>Checks a username + password against the server before entering admin mode.</summary>
        public async Task<bool> VerifyAdminAsync(string username, string password, CancellationToken ct = default)
        {
            // Any failure, network or parsing, gives false. A caller cannot tell wrong credentials
            // from an unreachable server.
            try
            {
                var url = $"{_serverUrl}/api/admin/verify";
                var body = JsonSerializer.Serialize(new { username = username ?? "", password = password ?? "" });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return false;
                using var doc = JsonDocument.Parse(
                    await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                // Only the JSON literal true counts. The string "true" or a 1 does not.
                return doc.RootElement.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Changes the marketplace owner's password, given the current one.
        /// </summary>
        public async Task<string> ChangeAdminPasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
        {
            var url = $"{_serverUrl}/api/admin/change-password";
            var body = JsonSerializer.Serialize(new { oldPassword = currentPassword, newPassword });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(TryReadError(text) ?? $"HTTP {(int)resp.StatusCode}");
            return TryReadMessage(text) ?? UiText.L("Đã đổi mật khẩu chủ sàn.");
        }

        /// <summary>PayOS status of the current product and whether it is configured.</summary>
        public Task<PayOsStatus> GetPayOsStatusAsync(string username, string password, CancellationToken ct = default)
            => PostAdminAsync<PayOsStatus>("/api/payos/status",
                new { username, password }, ct);

        /// <summary>
        /// Registers the payment result webhook and returns the server's own report.
        /// </summary>
        public Task<WebhookResult> ConfirmWebhookAsync(string username, string password,
                                                        string url = "", CancellationToken ct = default)
            => PostAdminAsync<WebhookResult>("/api/payos/confirm-webhook",
                new { username, password, url }, ct);

        /// <summary>Saves this product's PayOS credentials.</summary>
        public Task<AdminMessage> SetPayOsConfigAsync(string username, string password,
                                                       string clientId, string apiKey, string checksumKey,
                                                       CancellationToken ct = default)
            => PostAdminAsync<AdminMessage>("/api/payos/config",
                new { username, password, clientId, apiKey, checksumKey }, ct);

        /// <summary>
        /// Re-checks this product's pending QR orders against PayOS on demand.
        /// </summary>
        public Task<ReconcileResult> ReconcileOrdersAsync(string username, string password, CancellationToken ct = default)
            => PostAdminAsync<ReconcileResult>("/api/payos/reconcile",
                new { username, password }, ct);

        /// <summary>
        /// Credentials travel in the JSON body, not in headers. A 401 gets a fixed message in place
        /// of the server's text.
        /// </summary>
        private async Task<T> PostAdminAsync<T>(string path, object payload, CancellationToken ct) where T : new()
        {
            var body = JsonSerializer.Serialize(payload);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(_serverUrl + path, content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    throw new InvalidOperationException(UiText.L("Sai tài khoản hoặc mật khẩu chủ sàn."));
                throw new InvalidOperationException(TryReadError(text) ?? $"HTTP {(int)resp.StatusCode}");
            }
            // A body of "null" gives a default T, not null.
            return JsonSerializer.Deserialize<T>(text, JsonOpts) ?? new T();
        }

        public async Task<string> CleanupStorageAsync(string username, string password, bool dryRun, CancellationToken ct = default)
        {
            var url = $"{_serverUrl}/api/products/{Uri.EscapeDataString(_productId)}/storage/cleanup";
            var body = JsonSerializer.Serialize(new { username, password, dryRun });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"cleanup failed: {(int)resp.StatusCode} {text}");

            try
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                // A field of the wrong JSON type makes GetInt32 or GetDouble throw. The catch
                // below then returns the raw body.
                var del = root.TryGetProperty("deleteCount", out var d) ? d.GetInt32() : 0;
                var freed = root.TryGetProperty("freedMb", out var f) ? f.GetDouble() : 0.0;
                var kept = root.TryGetProperty("keptCount", out var k) ? k.GetInt32() : 0;
                // freedMb is formatted with the current culture.
                return dryRun
                    ? string.Format(UiText.L("Tìm thấy {0} file rác ({1} MB). Giữ lại {2} file đang dùng."), del, freed, kept)
                    : string.Format(UiText.L("Đã xoá {0} file, giải phóng {1} MB. Giữ lại {2} file."), del, freed, kept);
            }
            catch
            {
                return text;
            }
        }

        /// <summary>
        /// Uploads a new or updated module to the server.
        /// Handles AES encryption locally; the server only stores ciphertext.
        /// </summary>
        public async Task<string> UploadModuleAsync(UploadModuleRequest req, CancellationToken ct = default)
        {
            if (req == null) throw new ArgumentNullException(nameof(req));

            // The path must exist and end in .dll. An encrypted .aes file is refused before
            // anything is read.
            if (string.IsNullOrWhiteSpace(req.DllPath) || !System.IO.File.Exists(req.DllPath))
                throw new System.IO.FileNotFoundException(UiText.L("Không tìm thấy file DLL module."), req.DllPath);
            if (!req.DllPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(UiText.L("Chọn file .dll gốc (không phải .aes)."));

            // moduleId is the trimmed ModuleId. Failing that, it is the sanitized Name, or the
            // sanitized DLL file name without extension. Example: no id or name with DllPath
            // "C:\x\Tool.dll" sanitizes "Tool".
            var moduleId = string.IsNullOrWhiteSpace(req.ModuleId)
                ? ModuleCacheStore.Sanitize(string.IsNullOrWhiteSpace(req.Name) ? System.IO.Path.GetFileNameWithoutExtension(req.DllPath) : req.Name)
                : req.ModuleId.Trim();
            var dllFileName = System.IO.Path.GetFileName(req.DllPath);

            // Encrypt the DLL using ModuleCrypto.
            var plaintext = System.IO.File.ReadAllBytes(req.DllPath);
            var encrypted = ModuleCrypto.Encrypt(plaintext);
            // Overwrites the plaintext bytes once they are encrypted, so this buffer does not keep
            // a readable copy of the DLL.
            Array.Clear(plaintext, 0, plaintext.Length);

            // Build the manifest.
            var manifestJson = JsonSerializer.Serialize(new
            {
                moduleId,
                name = req.Name,
                assemblyName = dllFileName,
                key = encrypted.KeyBase64,
                iv = encrypted.IvBase64,
                sha256 = encrypted.Sha256,
            });

            using var form = new MultipartFormDataContent();

            // DLL blob (.aes sent to server as a file).
            var aesPart = new ByteArrayContent(encrypted.Cipher);
            aesPart.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The part's file name is moduleId plus ".dll.aes". The DLL's own file name travels in
            // the manifest as assemblyName.
            form.Add(aesPart, "module", moduleId + ".dll.aes");

            // Manifest file.
            var manifestPart = new StringContent(manifestJson, Encoding.UTF8, "application/json");
            form.Add(manifestPart, "manifest", moduleId + ".manifest.server.json");

            // Optional product icon.
            if (!string.IsNullOrWhiteSpace(req.IconPath) && System.IO.File.Exists(req.IconPath))
            {
                var iconPart = new ByteArrayContent(System.IO.File.ReadAllBytes(req.IconPath));
                iconPart.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                form.Add(iconPart, "icon", System.IO.Path.GetFileName(req.IconPath));
            }

            // Form fields: name, moduleId, description, price
            form.Add(new StringContent(req.Name ?? ""), "name");
            form.Add(new StringContent(moduleId), "moduleId");
            form.Add(new StringContent(req.Description ?? ""), "description");
            // Price is sent as the caller's raw text, "0" when null.
            form.Add(new StringContent(req.Price ?? "0"), "price");
            form.Add(new StringContent(req.IsFree ? "true" : "false"), "isFree");
            // Presentation metadata for the module grouping. Blank values are accepted.
            form.Add(new StringContent(req.TabName ?? ""), "tabName");
            form.Add(new StringContent(req.GroupPath ?? ""), "groupPath");
            form.Add(new StringContent(req.ButtonName ?? ""), "buttonName");
            // `command` falls back to the encoded supported-document scope when left blank.
            var documents = DocumentScopeMetadata.Encode(req.SupportedDocuments);
            // A blank Command is replaced by the encoded document scope, so "command" is never
            // sent empty.
            var requestedCommand = string.IsNullOrWhiteSpace(req.Command)
                ? documents
                : req.Command;
            form.Add(new StringContent(requestedCommand), "command");
            // Removes a prefix of "RITOOLDOC:".Length characters from the encoded scope. The
            // encoded text must be at least that long or Substring throws.
            form.Add(new StringContent(documents.Substring("RITOOLDOC:".Length)), "documentTypes");
            AddIfSet(form, "author", req.Author);
            AddIfSet(form, "contact", req.Contact);
            AddIfSet(form, "publisher", req.Publisher);
            AddIfSet(form, "supportEmail", req.SupportEmail);
            AddIfSet(form, "supportPhone", req.SupportPhone);
            AddIfSet(form, "website", req.Website);
            AddIfSet(form, "category", req.Category);
            AddIfSet(form, "keywords", req.Keywords);
            AddIfSet(form, "requirements", req.Requirements);
            AddIfSet(form, "usage", req.Usage);
            AddIfSet(form, "limitations", req.Limitations);
            AddIfSet(form, "releaseNotes", req.ReleaseNotes);
            // Pricing and trial fields are sent only for paid modules.
            if (!req.IsFree)
            {
                form.Add(new StringContent(req.TrialEnabled ? "true" : "false"), "trialEnabled");
                // Invariant culture keeps the numbers free of local separators. TrialDays of 0 or
                // less sends 30, and a negative price below sends 0.
                form.Add(new StringContent((req.TrialDays > 0 ? req.TrialDays : 30).ToString(System.Globalization.CultureInfo.InvariantCulture)), "trialDays");
                form.Add(new StringContent(req.YearEnabled ? "true" : "false"), "yearEnabled");
                form.Add(new StringContent(Math.Max(0, req.PriceYear).ToString(System.Globalization.CultureInfo.InvariantCulture)), "priceYear");
                form.Add(new StringContent(req.PerpetualEnabled ? "true" : "false"), "perpetualEnabled");
                form.Add(new StringContent(Math.Max(0, req.PricePerpetual).ToString(System.Globalization.CultureInfo.InvariantCulture)), "pricePerpetual");
            }

            var url = $"{_serverUrl}/api/products/{Uri.EscapeDataString(_productId)}/modules/upload";
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
            AddCredentials(request);
            using var resp = await Http.SendAsync(request, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"upload failed: {(int)resp.StatusCode} {text}");
            return text;
        }

        /// <summary>Updates module details without uploading a new DLL.</summary>
        public async Task<string> UpdateModuleAsync(
            string moduleId,
            object fields,
            CancellationToken ct = default)
        {
            // A blank id is refused before any request. The fields object is sent as JSON exactly
            // as given.
            if (string.IsNullOrWhiteSpace(moduleId))
                throw new ArgumentException("Thiếu mã module.", nameof(moduleId));
            var url = $"{_serverUrl}/api/products/"
                    + $"{Uri.EscapeDataString(_productId)}/modules/{Uri.EscapeDataString(moduleId)}/update";
            var body = JsonSerializer.Serialize(fields);
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            AddCredentials(request);
            using var resp = await Http.SendAsync(request, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"update failed: {(int)resp.StatusCode} {text}");
            return text;
        }

        /// <summary>Removes a module from the public catalog.</summary>
        public async Task DeleteModuleAsync(string moduleId, CancellationToken ct = default)
        {
            var url = $"{_serverUrl}/api/products/{Uri.EscapeDataString(_productId)}/modules/{Uri.EscapeDataString(moduleId)}/delete";
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            AddCredentials(request);
            using var resp   = await Http.SendAsync(request, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                throw new InvalidOperationException($"delete failed: {(int)resp.StatusCode} {text}");
            }
        }

        /// <summary>
        /// Puts a module removed by DeleteModuleAsync back on sale. Returns the server's
        /// confirmation line.
        /// </summary>
        public async Task<string> RestoreModuleAsync(string moduleId, CancellationToken ct = default)
        {
            var url = $"{_serverUrl}/api/products/{Uri.EscapeDataString(_productId)}/modules/{Uri.EscapeDataString(moduleId)}/restore";
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            AddCredentials(request);
            using var resp = await Http.SendAsync(request, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(TryReadError(text) ?? $"HTTP {(int)resp.StatusCode}");
            return TryReadMessage(text) ?? UiText.L("Đã mở bán lại.");
        }

        /// <summary>
        /// Logs a seller in. Returns the account (whose <see cref="SellerSession.Token"/> is
        /// also stored on this client) or throws with the server's reason.
        /// </summary>
        public async Task<SellerSession> SellerLoginAsync(string sellerId, string password,
                                                          CancellationToken ct = default)
        {
            var url = $"{_serverUrl}/api/seller/login";
            var body = JsonSerializer.Serialize(new { sellerId, password });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(TryReadError(text) ?? $"HTTP {(int)resp.StatusCode}");
            var session = JsonSerializer.Deserialize<SellerSession>(text, JsonOpts)
                          ?? throw new InvalidOperationException(UiText.L("Máy chủ trả về dữ liệu trống."));
            // The new token replaces any earlier seller token. AdminPassword is left as is, so
            // both may be sent afterwards.
            SellerToken = session.Token;
            return session;
        }

        /// <summary>Registers a seller account. The admin enables/disables it afterwards.</summary>
        public Task<string> SellerRegisterAsync(string sellerId, string email, string password,
                                                string displayName = "", string phone = "",
                                                string turnstileToken = "", CancellationToken ct = default)
            => PostSellerAsync("/api/seller/register",
                JsonSerializer.Serialize(new { sellerId, email, password, displayName, phone, turnstileToken }),
                UiText.L("Đã gửi đăng ký. Chờ chủ sàn duyệt."), ct);

        /// <summary>
        /// Asks the server to send the account a password-reset code. Needs nothing signed in.
        /// </summary>
        public Task<string> ForgotPasswordAsync(string sellerIdOrEmail, string turnstileToken = "",
                                                CancellationToken ct = default)
            => PostSellerAsync("/api/seller/forgot-password",
                JsonSerializer.Serialize(new { sellerIdOrEmail, turnstileToken }),
                UiText.L("Đã gửi yêu cầu."), ct);

        /// <summary>Sets a new password using the code from <see cref="ForgotPasswordAsync"/>.</summary>
        public Task<string> ResetPasswordAsync(string code, string newPassword,
                                               CancellationToken ct = default)
            => PostSellerAsync("/api/seller/reset-password",
                JsonSerializer.Serialize(new { code, newPassword }),
                UiText.L("Đã đặt lại mật khẩu."), ct);

        public async Task<string> ChangePasswordAsync(string oldPassword, string newPassword,
                                                      CancellationToken ct = default)
        {
            // A signed-in seller is required. A non-blank "token" in the reply replaces
            // SellerToken so later calls use it.
            if (string.IsNullOrWhiteSpace(SellerToken))
                throw new InvalidOperationException(UiText.L("Chưa đăng nhập tài khoản người bán."));
            // When the server returns a new token with the password change, keep it.
            var body = JsonSerializer.Serialize(new { oldPassword, newPassword });
            var json = await PostSellerRawAsync("/api/seller/change-password", body, ct).ConfigureAwait(false);
            var rotated = TryReadField(json, "token");
            if (!string.IsNullOrWhiteSpace(rotated)) SellerToken = rotated;
            return TryReadMessage(json) ?? UiText.L("Đã đổi mật khẩu.");
        }

        /// <summary>Reads the seller's payment account for revenue transfer.</summary>
        public async Task<SellerPayout> GetPayoutAsync(CancellationToken ct = default)
        {
            var text = await SellerGetAsync("/api/seller/payout", ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<SellerPayout>(text, JsonOpts) ?? new SellerPayout();
        }

        /// <summary>Saves the seller's payment account.</summary>
        public Task<string> SavePayoutAsync(string payoutInfo, CancellationToken ct = default)
            => PostSellerAsync("/api/seller/payout",
                JsonSerializer.Serialize(new { payoutInfo = payoutInfo ?? "" }),
                UiText.L("Đã lưu thông tin thanh toán."), ct);

        /// <summary>Modules belonging to the logged-in seller.</summary>
        public async Task<SellerModule[]> GetSellerModulesAsync(CancellationToken ct = default)
        {
            var text = await SellerGetAsync("/api/seller/modules", ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<SellerModulesResponse>(text, JsonOpts)?.Modules
                   ?? Array.Empty<SellerModule>();
        }

        /// <summary>Sales of the logged-in seller.</summary>
        public async Task<SellerSales> GetSellerSalesAsync(CancellationToken ct = default)
        {
            var text = await SellerGetAsync("/api/seller/sales", ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<SellerSales>(text, JsonOpts) ?? new SellerSales();
        }

        /// <summary>
        /// No sign-in is required here, so register, forgot-password and reset work anonymously.
        /// Any credentials already set are still attached.
        /// </summary>
        private async Task<string> PostSellerAsync(string path, string payload, string fallback, CancellationToken ct)
        {
            var text = await PostSellerRawAsync(path, payload, ct).ConfigureAwait(false);
            return TryReadMessage(text) ?? fallback;
        }

        private async Task<string> PostSellerRawAsync(string path, string payload, CancellationToken ct)
        {
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, _serverUrl + path) { Content = content };
            AddCredentials(request);
            using var resp = await Http.SendAsync(request, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(TryReadError(text) ?? $"HTTP {(int)resp.StatusCode}");
            return text;
        }

        /// <summary>
        /// Refuses to send without a seller token. The answer is never taken from an HTTP cache.
        /// </summary>
        private async Task<string> SellerGetAsync(string path, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(SellerToken))
                throw new InvalidOperationException(UiText.L("Chưa đăng nhập tài khoản người bán."));
            using var req = new HttpRequestMessage(HttpMethod.Get, _serverUrl + path);
            AddCredentials(req);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            NoCache(req);
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(TryReadError(text) ?? $"HTTP {(int)resp.StatusCode}");
            return text;
        }
    }
}
