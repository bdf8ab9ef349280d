// JaldaTec MarketServer — a small replacement of the JaldaTec server for local runs and tests.
// It is NOT the real server: it answers only the endpoints MarketClient and PayloadStore call.
//  - Licences are always refused (HTTP 403 with {"error": …}); the catalogue says licensed=false.
//  - Billing never gets paid: orders stay unpaid, no promo code is valid; only a test's own call
//    MarketState.MarkPaid(orderCode) marks an order paid (and that still grants no licence).
//  - Sign-in is in memory (random tokens; a reset code is printed here instead of e-mailed);
//    the admin password comes from JALDATEC_MARKET_ADMIN_PASSWORD (empty = no admin).
//  - Publishing, seller data, storage cleanup and payloads work in memory plus a data folder.
// Run: dotnet run --project stubs/MarketServer -- --urls http://127.0.0.1:5080 [--data DIR]
using JaldaTec.MarketServer;

var app = MarketServerApp.Build(args);
var state = app.GetMarketState();
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine(
    $"[MarketServer] JaldaTec server replacement on {string.Join(", ", app.Urls)}; data folder {state.DataFolder}; " +
    (state.HasAdmin ? "admin password set." : $"no admin password ({MarketServerApp.AdminPasswordVariable} is empty).")));
app.Run();
