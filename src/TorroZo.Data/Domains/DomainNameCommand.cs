/*
 * Reads a page of domain names ordered by Id, filtered by account and site when these are
 * positive.
 */
using TorroZo.Common.Sites;

namespace TorroZo.Data.Domains;

public class DomainNameCommand
{
    public static async Task<DomainNameCollection> GetDomainsAsync(int pageIndex, int pageSize, long accountId,
        long siteId)
    {
        using var db = new DbCentre();
        // The always-true seed lets each filter simply append an "and" clause. With both ids zero,
        // every row matches.
        var condition = "1 = 1";
        if (accountId > 0)
        {
            condition += " and AccountId = @accountId";
        }

        if (siteId > 0)
        {
            condition += " and SiteId = @siteId";
        }

        return await db.DomainNames.Query(condition)
            .Params(new { accountId, siteId })
            .Paginated(pageIndex, pageSize, "Id asc")
            .FetchAsync<DomainName, DomainNameCollection>();
    }
}
