using TorroZo;
using TorroZo.Data.Platform;

// The start: loads configs/appsettings.init.json into OeCore.Instance, then runs the health checks against
// the database and prints what they return.
var core = OeCore.Instance;
Console.WriteLine($"TorroZo back end (production: {core.IsInProduction})");
Console.WriteLine($"Select query check: {(await HealthCheckCommand.SelectQueryCheckAsync() ? "ok" : "FAILED")}");
var recentSiteProducts = await HealthCheckCommand.ComplexQueryCheckAsync();
Console.WriteLine($"Complex query check: ok, {recentSiteProducts.TotalRecordsCount} site products active in the last 30 days");
