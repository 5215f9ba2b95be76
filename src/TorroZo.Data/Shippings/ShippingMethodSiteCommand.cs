/*
 * Links shipping methods to sites in ShippingMethodSites through a plain insert, a paged keyword
 * search within one method, and deletion of one method-site pair. Each write uses its own DbCentre
 * and transaction and commits only after the statement succeeds.
 */
using TorroZo.Common.Shipping;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Shippings;

public class ShippingMethodSiteCommand
{
    /// <summary>
    /// Throws TorroZoDbException for a null model or a ShippingMethodId of zero or less; SiteId is
    /// not checked.
    /// </summary>
    private static void Validate(ShippingMethodSite model, DbCentre db)
    {
        if (model is null)
        {
            throw new TorroZoDbException("The model is null");
        }

        if (model.ShippingMethodId <= 0)
        {
            throw new TorroZoDbException("ShippingMethod id is required.");
        }
    }

    public static async Task<ShippingMethodSite> CreateShippingMethodSiteAsync(ShippingMethodSite model)
    {
        using var db = new DbCentre();
        var trans = await db.GetDbTransactionAsync();

        try
        {
            Validate(model, db);
            // No lookup comes before the insert, so a second call with the same pair attempts
            // another insert.
            await db.ShippingMethodSites.Insert(model).ExecuteInsertAsync();
            trans.Commit();

            return model;
        }
        finally
        {
            trans?.Dispose();
        }
    }

    public static async Task<ShippingMethodSiteCollection> GetShippingMethodSitesAsync(ShippingMethodSiteQuery sea)
    {
        using var db = new DbCentre();

        var strWhere = "ShippingMethodId = @ShippingMethodId";
        if (sea.NameKeywords.IsNotNullOrEmpty())
        {
            // Keywords match as substrings of either SiteName or SiteDefaultDomainName.
            strWhere += " and (SiteName like '%'+@NameKeywords+'%' or SiteDefaultDomainName like '%'+@NameKeywords+'%')";
        }

        var dbQuery = db.ShippingMethodSites.Query(strWhere)
            .Params(sea);
        if (sea.Sort.IsNullOrEmpty())
        {
            // The default sort is written back onto the caller's query object.
            sea.Sort = "SiteId asc";
        }

        return await dbQuery.Paginated(sea.PageIndex, sea.PageSize, sea.Sort)
            .FetchAsync<ShippingMethodSite, ShippingMethodSiteCollection>();
    }

    public static async Task<bool> DeleteShippingMethodSiteAsync(long shippingMethodId, long siteId)
    {
        if (siteId > 0 && shippingMethodId > 0)
        {
            using var db = new DbCentre();
            using (var trans = await db.GetDbTransactionAsync())
            {
                var result = await db.ShippingMethodSites
                    .Delete("ShippingMethodId=@shippingMethodId and SiteId=@siteId")
                    .Params(new { shippingMethodId, siteId }).ExecuteAsync();
                // Commits only when exactly one row was deleted; zero or several matches leave the
                // transaction uncommitted and return false.
                if (result == 1)
                {
                    trans.Commit();
                    return true;
                }
            }
        }

        return false;
    }
}
