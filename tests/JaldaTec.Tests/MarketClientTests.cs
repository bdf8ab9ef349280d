using System.Text.RegularExpressions;
using JaldaTec.Contracts;
using JaldaTec.Loader;
using JaldaTec.Market;
using Xunit;

namespace JaldaTec.Tests;

// MarketClient as the host uses it, against the server replacement (licences refused, orders unpaid unless a test pays them).
[Collection(MarketCollection.Name)]
public class MarketClientTests(MarketServerFixture server)
{
    /// <summary>
    /// This is the server's refusal text. It is expected in licence exceptions and in the offline
    /// status.
    /// </summary>
    private const string NoLicence = "Máy chủ thay thế JaldaTec không cấp license.";
    private const string Owner = MarketServerFixture.AdminPassword;
    private readonly TestModuleContext _context = new();

    /// <summary>
    /// Publishes through an admin client and returns that client for further admin calls.
    /// </summary>
    private async Task<MarketClient> PublishedAsync(string moduleId = "counter")
    {
        var admin = server.Client(admin: true);
        await MarketServerFixture.PublishAsync(admin, moduleId);
        return admin;
    }

    // ---- publishing ----

    [Fact]
    public async Task UploadedModuleIsListedWithItsFields()
    {
        // The listing repeats the fields the fixture published. Licensed is false because the
        // server grants no licences.
        var item = Assert.Single(await (await PublishedAsync()).GetMarketAsync());
        Assert.Equal(("counter", "Sample counter", "1.0.0", "Counts things."), (item.Id, item.Name, item.Version, item.Description));
        Assert.Equal(("Tools", "Tools/Count", "Count"), (item.TabName, item.GroupPath, item.ButtonName));
        Assert.Equal(ModuleDocumentScope.Model | ModuleDocumentScope.Layout, item.SupportedDocuments);
        Assert.Equal((true, 14, 100_000, 300_000), (item.TrialEnabled, item.TrialDays, item.PriceYear, item.PricePerpetual));
        Assert.Equal(("EXAMPLE AUTHOR", "support@author.example"), (item.Author, item.EffectiveEmail));
        Assert.False(item.Licensed || item.Discontinued);
    }

    [Fact]
    public async Task UpdateDeleteAndRestoreChangeTheListing()
    {
        var admin = await PublishedAsync();
        // Only the fields in the anonymous object change. Deleting keeps the module listed but
        // marks it Discontinued, and restoring clears that mark.
        await admin.UpdateModuleAsync("counter", new { description = "Counts faster.", priceYear = 120_000 });
        var updated = (await admin.GetMarketAsync())[0];
        Assert.Equal(("Counts faster.", 120_000), (updated.Description, updated.PriceYear));
        await admin.DeleteModuleAsync("counter");
        Assert.True((await admin.GetMarketAsync())[0].Discontinued);
        await admin.RestoreModuleAsync("counter");
        Assert.False((await admin.GetMarketAsync())[0].Discontinued);
    }

    [Fact]
    public async Task PublishingNeedsTheAdminPasswordOrASellerToken()
    {
        var anonymous = server.Client();
        // With no credentials the refusal carries status 401. A wrong admin password is refused
        // too, and nothing gets listed.
        Assert.Contains("401", (await Assert.ThrowsAsync<InvalidOperationException>(() => MarketServerFixture.PublishAsync(anonymous, "counter"))).Message);
        anonymous.AdminPassword = "wrong";
        await Assert.ThrowsAsync<InvalidOperationException>(() => MarketServerFixture.PublishAsync(anonymous, "counter"));
        Assert.Empty(await anonymous.GetMarketAsync());
    }

    // ---- licences refused, cache used ----

    [Theory]
    [InlineData(null, 0, "Chưa có cache module")]                  // nothing cached yet
    [InlineData(MarketServerFixture.Machine, 2, "Chạy offline (còn 5 ngày). Lý do: InvalidOperationException — modules failed: 403")]
    [InlineData(MarketServerFixture.Machine, 8, "Quá 7 ngày offline")]
    [InlineData("machine-2", 2, "Chưa có cache module")]            // another machine's cache is not this one's
    public async Task RefusedLicencesFallBackToARecentCacheOfThisMachine(string? savedFor, int daysAgo, string status)
    {
        // When licences are refused, the client runs what is cached for this machine if the last
        // online check is at most seven days old. Two days gives "còn 5 ngày", eight days is
        // refused, and a cache saved for another machine is not used. The status carries the
        // exception type and the server's message, and the refusal text appears only when running
        // offline.
        var client = server.Client();
        if (savedFor != null)
            client.Cache.Save(new ModuleCacheState { LastOnlineCheckUtc = DateTime.UtcNow.AddDays(-daysAgo), Modules = [new CachedModule { Name = "Sample" }] }, savedFor);
        var modules = await client.GetRunnableModulesAsync();
        Assert.StartsWith(status, client.LastStatus);
        var runs = status.StartsWith("Chạy offline");
        Assert.Equal(runs ? ["Sample"] : Array.Empty<string>(), modules.Select(m => m.Name));
        Assert.Equal(runs, client.LastStatus.Contains(NoLicence));
    }

    [Fact]
    public async Task LicenceCallsThrowTheServersRefusal()
    {
        // Activation, trial, free claim and review all surface the refusal as
        // InvalidOperationException.
        var client = server.Client();
        foreach (var call in new Func<Task>[]
                 { () => client.ActivateLicenseAsync("KEY-1", "counter"), () => client.ClaimTrialAsync("counter"), () => client.ClaimFreeAsync("counter"),
                   () => client.PostReviewAsync("counter", 5, "Good") })
            Assert.Contains(NoLicence, (await Assert.ThrowsAsync<InvalidOperationException>(call)).Message);
    }

    // ---- cached modules ----

    private static CachedModule CacheSample(MarketClient client)
    {
        // Seals the sample DLL, stores the blob under the module's file name, and saves a cache
        // state checked online just now for the fixture's machine, so GetRunnableModulesAsync
        // offers the module.
        var sealedDll = ModuleCrypto.Encrypt(File.ReadAllBytes(MarketServerFixture.SampleDll));
        var module = new CachedModule { Name = "Sample", File = "Sample.aes", Key = sealedDll.KeyBase64, Iv = sealedDll.IvBase64, Sha256 = sealedDll.Sha256 };
        client.Cache.SaveBlob(module.File, sealedDll.Cipher);
        client.Cache.Save(new ModuleCacheState { LastOnlineCheckUtc = DateTime.UtcNow, Modules = [module] }, MarketServerFixture.Machine);
        return module;
    }

    [Fact]
    public async Task CachedModuleRunsWhileTheLicenceIsRefused()
    {
        var client = server.Client();
        CacheSample(client);
        var module = Assert.Single(await client.GetRunnableModulesAsync());
        // Without a command id the module's default run happens, and with "count" that command
        // runs. Both report the same text.
        Assert.Equal("count on Test", client.RunFromCache(module, _context).Message);
        Assert.Equal("count on Test", client.RunCommandFromCache(module, "count", _context).Message);

        var missing = new CachedModule { Name = "Gone", File = "Gone.aes" };
        // A module whose blob is not cached gives a message naming it, not an exception. The
        // command form fails the same way.
        Assert.Equal("Blob chưa có trong cache: Gone", client.RunFromCache(missing, _context).Message);
        Assert.False(client.RunCommandFromCache(missing, "count", _context).Success);
    }

    [Fact]
    public void DescribeSavesTheManifestTheNextSessionReads()
    {
        var client = server.Client();
        var module = CacheSample(client);
        ModuleLoader.ShutdownAllModules();                       // a session with nothing loaded and no manifest
        // The manifest is deleted first so the first Describe cannot read one left by an earlier
        // test, and must load the DLL and write it.
        var manifest = client.Manifests.PathOf(module.Sha256!, "en");
        if (File.Exists(manifest)) File.Delete(manifest);
        var first = client.Describe(module, _context, "en")!;
        Assert.False(first.FromManifest);
        Assert.NotNull(client.Manifests.TryLoad(module.Sha256!, "en"));

        ModuleLoader.ShutdownAllModules();                       // the next session: answered without loading the DLL
        // After the shutdown, the description comes from the manifest: nothing is loaded, yet
        // commands and tabs match.
        var second = client.Describe(module, _context, "en")!;
        Assert.True(second.FromManifest);
        Assert.False(ModuleLoader.IsLoaded(module.Sha256!));
        Assert.Equal(["count", "boom"], second.Commands!.Commands.Select(c => c.Id));
        Assert.Equal(("Sample", "Sample panel"), (second.Commands.TabName, second.PanelTabName));
    }

    [Fact]
    public void RequirementsFallBackToTheGivenScopeWhenTheBlobIsUnreadable()
    {
        var client = server.Client();
        // Whether the blob is not a valid sealed module or the file does not exist,
        // InspectRequirements falls back to the document scope it was given.
        client.Cache.SaveBlob("Broken.aes", new byte[40]);
        var broken = new CachedModule { Name = "Broken", File = "Broken.aes", Key = Convert.ToBase64String(new byte[32]), Iv = Convert.ToBase64String(new byte[16]), Sha256 = new string('e', 64) };
        Assert.Equal(ModuleDocumentScope.Layout, client.InspectRequirements(broken, ModuleDocumentScope.Layout).Documents);
        Assert.Equal(ModuleDocumentScope.Layout, client.InspectRequirements(new CachedModule { File = "Gone.aes" }, ModuleDocumentScope.Layout).Documents);
    }

    // ---- billing ----

    [Fact]
    public async Task OrderStaysUnpaidUntilPaid()
    {
        var client = await PublishedAsync();
        // The order keeps the requested amount and its QR code contains the order code. It reports
        // paid only after the test marks it paid on the server.
        var order = await client.CreatePaymentAsync("buyer@example.com", "counter", 100_000, durationDays: 365);
        Assert.Equal(100_000, order.Amount);
        Assert.Contains(order.OrderCode.ToString(), order.QrCode);
        Assert.False((await client.GetOrderStatusAsync(order.OrderCode)).Paid);
        server.State.MarkPaid(order.OrderCode);
        Assert.True((await client.GetOrderStatusAsync(order.OrderCode)).Paid);
    }

    // ---- seller ----

    private static async Task<string> RegisteredSellerAsync(MarketClient client)
    {
        // Registers a seller under a fresh id so registrations from different tests do not
        // collide.
        var id = MarketServerFixture.NewId("seller");
        await client.SellerRegisterAsync(id, id + "@example.com", "first-pass", "Seller One");
        return id;
    }

    [Fact]
    public async Task SellerPublishesSellsAndKeepsAnAccount()
    {
        var client = server.Client();
        // Logging in stores the session token on the client, which then publishes as that seller.
        // The listing shows the seller's name, and sales stay empty until an order is paid. A
        // 365-day order is reported as a yearly sale.
        var session = await client.SellerLoginAsync(await RegisteredSellerAsync(client), "first-pass");
        Assert.Equal(session.Token, client.SellerToken);
        await MarketServerFixture.PublishAsync(client, "counter");
        var mine = Assert.Single(await client.GetSellerModulesAsync());
        Assert.Equal(("counter", "1.0.0"), (mine.ModuleId, mine.Version));
        Assert.Equal("Seller One", (await client.GetMarketAsync())[0].SellerName);
        Assert.Empty((await client.GetSellerSalesAsync()).Sales);

        var order = await client.CreatePaymentAsync("buyer@example.com", "counter", 100_000, durationDays: 365);
        server.State.MarkPaid(order.OrderCode);
        Assert.Equal("Theo năm", Assert.Single((await client.GetSellerSalesAsync()).Sales).TierText);

        await client.SavePayoutAsync("VCB 0123456789");
        Assert.Equal("VCB 0123456789", (await client.GetPayoutAsync()).PayoutInfo);

        var old = client.SellerToken;
        // Changing the password issues a new token, which the client keeps using for its next
        // call.
        await client.ChangePasswordAsync("first-pass", "second-pass");
        Assert.NotEqual(old, client.SellerToken);
        Assert.Single(await client.GetSellerModulesAsync());
    }

    [Fact]
    public async Task ForgottenPasswordIsResetWithTheCode()
    {
        var client = server.Client();
        var id = await RegisteredSellerAsync(client);
        var console = new StringWriter();
        var stdout = Console.Out;
        // Console output is captured and then restored in finally. The doubled braces in the
        // interpolated pattern give {6}, so the six-digit code after the line naming this seller
        // is taken.
        Console.SetOut(console);                                 // the server prints the code instead of mailing it
        try { await client.ForgotPasswordAsync(id + "@example.com"); }
        finally { Console.SetOut(stdout); }
        var code = Regex.Match(console.ToString(), $"seller '{id}' .*: (\\d{{6}})").Groups[1].Value;

        // The reset code alone sets the new password, and logging in with it must not throw.
        await client.ResetPasswordAsync(code, "new-pass");
        await client.SellerLoginAsync(id, "new-pass");
    }

    [Fact]
    public async Task SellerCallsNeedALogin()
    {
        var client = server.Client();
        // Every seller call made without a login throws.
        foreach (var call in new Func<Task>[]
                 { () => client.GetSellerModulesAsync(), () => client.GetSellerSalesAsync(), () => client.GetPayoutAsync(),
                   () => client.SavePayoutAsync("x"), () => client.ChangePasswordAsync("a", "bbbbbb") })
            await Assert.ThrowsAsync<InvalidOperationException>(call);
    }

    // ---- owner ----

    [Fact]
    public async Task AdminPasswordIsVerified()
    {
        var client = server.Client();
        // Verification answers with a bool for a wrong password instead of throwing.
        Assert.True(await client.VerifyAdminAsync("owner", Owner));
        Assert.False(await client.VerifyAdminAsync("owner", "wrong"));
    }

    [Fact]
    public async Task CleanupDryRunReportsWhatTheRealRunDeletes()
    {
        // A fresh product id keeps this test's blob folder to itself. The extra file written there
        // is the one orphan: the dry run reports it and leaves it, and the real run deletes it
        // while keeping the published blob.
        var product = MarketServerFixture.NewId("p");
        var admin = server.Client(admin: true, product: product);
        await MarketServerFixture.PublishAsync(admin, "counter");
        var stray = Path.Combine(server.State.DataFolder, "blobs", product, "old-build.aes");
        File.WriteAllBytes(stray, new byte[1024]);

        Assert.StartsWith("Tìm thấy 1 file rác", await admin.CleanupStorageAsync("owner", Owner, dryRun: true));
        Assert.True(File.Exists(stray));
        Assert.Matches("^Đã xoá 1 file.*Giữ lại 1 file", await admin.CleanupStorageAsync("owner", Owner, dryRun: false));
        Assert.False(File.Exists(stray));
    }
}
