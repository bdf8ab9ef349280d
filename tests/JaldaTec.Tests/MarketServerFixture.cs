using JaldaTec.Contracts;
using JaldaTec.Market;
using JaldaTec.MarketServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace JaldaTec.Tests;

/// <summary>The JaldaTec server replacement hosted in-process on a free port, one for the whole collection.</summary>
public sealed class MarketServerFixture : IAsyncLifetime
{
    public const string AdminPassword = "owner-secret";
    public const string Machine = "machine-1";
    /// <summary>
    /// Each fixture gets its own data folder, which DisposeAsync deletes.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "jaldatec-market-" + Guid.NewGuid().ToString("N"));
    private WebApplication _app = null!;

    public string Url { get; private set; } = "";
    public MarketState State => _app.GetMarketState();

    public static string SampleDll => Path.Combine(AppContext.BaseDirectory, "modules", "JaldaTec.Tools.Sample.dll");

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port. The real address is read back from _app.Urls
        // after the start.
        _app = MarketServerApp.Build([], new MarketServerOptions { DataFolder = _data, AdminPassword = AdminPassword, Urls = "http://127.0.0.1:0" });
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        // The folder is deleted only after the app has been disposed.
        Directory.Delete(_data, true);
    }

    /// <summary>A client of a product of its own, so catalogues and caches of tests stay apart.</summary>
    public MarketClient Client(bool admin = false, string machine = Machine, string? product = null) =>
        new(Url, product ?? NewId("p"), machine) { AdminPassword = admin ? AdminPassword : "" };

    /// <summary>MarketSession.Client, made once per process from XTOOL_LICENSE_SERVER_URL: pointed at this server.</summary>
    public MarketClient SessionClient()
    {
        // The variable is restored in finally so later tests see the prior value. Because the
        // client is made once per process, only the first read picks up this URL.
        var old = Environment.GetEnvironmentVariable("XTOOL_LICENSE_SERVER_URL");
        Environment.SetEnvironmentVariable("XTOOL_LICENSE_SERVER_URL", Url);
        try { return JaldaTec.Host.Rhino.MarketSession.Client; }
        finally { Environment.SetEnvironmentVariable("XTOOL_LICENSE_SERVER_URL", old); }
    }

    /// <summary>The machine id MarketSession.Client keeps its cache for.</summary>
    public static string SessionMachine => (string)typeof(JaldaTec.Host.Rhino.MarketSession)
        .GetMethod("MachineId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null)!;

    /// <summary>
    /// Twelve hex characters taken from a GUID.
    /// </summary>
    public static string NewId(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>Publishes the sample DLL as the author window does: paid, yearly and perpetual tiers, Model + Layout.</summary>
    public static Task<string> PublishAsync(MarketClient client, string moduleId) => client.UploadModuleAsync(new UploadModuleRequest
    {
        DllPath = SampleDll, Name = "Sample " + moduleId, ModuleId = moduleId, Description = "Counts things.",
        TabName = "Tools", GroupPath = "Tools/Count", ButtonName = "Count", ReleaseNotes = "First.",
        SupportedDocuments = ModuleDocumentScope.Model | ModuleDocumentScope.Layout,
        Author = "EXAMPLE AUTHOR", Publisher = "EXAMPLE AUTHOR", SupportEmail = "support@author.example",
        TrialEnabled = true, TrialDays = 14, YearEnabled = true, PriceYear = 100_000, PerpetualEnabled = true, PricePerpetual = 300_000,
        Price = "100000",
    });
}

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class MarketCollection : ICollectionFixture<MarketServerFixture>
{
    // Alone (not beside other collections): the cached-module tests shut the shared module registry down.
    public const string Name = "market";
}
