using JaldaTec.Host.Rhino;
using JaldaTec.Market;
using Xunit;

namespace JaldaTec.Tests;

[Collection(MarketCollection.Name)]
public class MarketSessionTests(MarketServerFixture server)
{
    [Fact]
    public async Task RefusedLicenceGivesTheCacheOrNothingWithAReason()
    {
        var client = server.SessionClient();
        try
        {
            Assert.Empty(await MarketSession.RefreshModulesAsync());
            Assert.Equal("Chưa có cache module — cần kết nối mạng lần đầu.", client.LastStatus);

            client.Cache.Save(new ModuleCacheState { LastOnlineCheckUtc = DateTime.UtcNow.AddHours(-1), Modules = [new CachedModule { Name = "Cached" }] }, MarketServerFixture.SessionMachine);
            Assert.Equal(["Cached"], (await MarketSession.RefreshModulesAsync()).Select(m => m.Name));
            Assert.StartsWith("Chạy offline (còn 7 ngày).", client.LastStatus);
            Assert.Contains("modules failed: 403", client.LastStatus);
        }
        finally { client.Cache.Clear(); }
    }
}
