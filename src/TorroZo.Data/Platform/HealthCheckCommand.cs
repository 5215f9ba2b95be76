/*
 * Health probes that run a trivial scalar query and a filtered, paged query against the database,
 * each on its own disposable DbCentre connection.
 */
using System;
using System.Threading.Tasks;
using TorroZo.Common.Sites;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Platform;

public class HealthCheckCommand
{
    public static async Task<bool> SelectQueryCheckAsync()
    {
        using var db = new DbCentre();
        var result =await db.Accounts.FullQuery("select 1").ExecuteScalarAsync<int>();
        // Healthy only when the scalar comes back as exactly 1.
        return result == 1;
    }

    public static async Task<OSiteProductCollection> ComplexQueryCheckAsync()
    {
        using var db = new DbCentre();
        // Fetches Active site products created in the last 30 days by UTC, page index 0 of size
        // 100, highest Id first.
        return await db.OSiteProducts
            .Query("" +
                   " status=@entityStatus " +
                   "and createdOnUtc>=@createdonUtc" +
                   "")
            .Params(new
            {
                entityStatus = EntityStatus.Active,
                createdonUtc = DateTime.UtcNow.AddDays(-30)
            })
            .Paginated(0, 100, "Id desc").FetchAsync<OSiteProduct, OSiteProductCollection>();
    }

}
