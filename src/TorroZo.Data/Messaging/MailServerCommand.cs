/*
 * Reads mail server records with status 10, either all of them or only those whose comma-separated
 * list of authorized IPs contains a given IP.
 */
using System.Threading.Tasks;
using TorroZo.Common;
using TorroZo.Common.Messaging;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Messaging;

public class MailServerCommand
{
    public static async Task<TorroZoMailServerCollection> GetAuthorizedMailServersByIpAsync(string myIp)
    {
        var result = new TorroZoMailServerCollection();
        // A null or empty IP returns an empty collection without touching the database.
        if (!myIp.IsNotNullOrEmpty()) return result;
        using var db = new DbCentre();
        return await db.MailServers.Query(" status = 10 and ','+authorizedIpInString like '%,'+@myIp+',%'").Params(new { myIp })
            .FetchAsync<TorroZoMailServer, TorroZoMailServerCollection>();
    }

    public static async Task<TorroZoMailServerCollection> GetAllAuthorizedMailServers()
    {
        using var db = new DbCentre();
        return await db.MailServers.Query("status = 10")
            .FetchAsync<TorroZoMailServer, TorroZoMailServerCollection>();
    }
}
