using TorroZo;
using TorroZo.Data.Platform;

// The start: loads configs/appsettings.init.json into OeCore.Instance, opens the cache (Redis), then runs the
// health checks against the database and prints what they return.
var core = OeCore.Instance;
Console.WriteLine($"TorroZo back end (production: {core.IsInProduction})");
Console.WriteLine($"Cache (Redis) answers in {(await core.DataCacheRedis.Database.PingAsync()).TotalMilliseconds:0.#} ms");
Console.WriteLine($"Select query check: {(await HealthCheckCommand.SelectQueryCheckAsync() ? "ok" : "FAILED")}");
var recentSiteProducts = await HealthCheckCommand.ComplexQueryCheckAsync();
Console.WriteLine($"Complex query check: ok, {recentSiteProducts.TotalRecordsCount} site products active in the last 30 days");
