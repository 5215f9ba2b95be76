/*
 * Reads product reports for an account: a sorting summary taken from a view, and a paginated
 * general feed whose where clause is built from whichever filters are set. Each method opens its
 * own database context and disposes it in a finally block, so the connection is released even when
 * the fetch throws.
 */
using TorroZo.Common.Reporting;

namespace TorroZo.Data.Reporting;

public class ProductReportCommand
{
    public static async Task<ProductSortingOrderReport?> GetProductSortingReportAsync(long accountId)
    {
        ProductSortingOrderReport? productSortingReport = null;
        // Non-positive account ids return null without opening a connection.
        if (accountId <= 0) return productSortingReport;
        var db = new DbCentre();
        try
        {
            string queryStr = "select * from vw_SortedProductSummary where accountId = @accountId";
            productSortingReport = await db.Products.FullQuery(queryStr)
                .Params(new
                {
                    accountId
                })
                .FetchAsync<ProductSortingOrderReport>();
            return productSortingReport;
        }
        finally
        {
            db?.Dispose();
        }
    }

    public static async Task<ProductGeneralFeedItemCollection> GetProductFeedGeneralReportAsync(
        ProductGeneralFeedQuery filters)
    {
        // Starting from an always-true condition lets each optional filter be appended with a
        // leading "and"; with no filters set, every row is selected.
        string queryStr = "1 = 1";
        var db = new DbCentre();
        try
        {
            if (filters.AccountId > 0) queryStr = $"{queryStr} and accountId = @accountId";
            // The id lists are joined into the SQL text itself, so ProductIds [3, 7] becomes "and
            // id in (3,7)".
            if (filters.ProductIds?.Length > 0) queryStr = $"{queryStr} and id in ({string.Join(",", filters.ProductIds)})";
            if (filters.ProductVariantIds?.Length > 0) queryStr = $"{queryStr} and productVariantId in ({string.Join(",", filters.ProductVariantIds)})";
            if (filters.SalesChannelId > 0) queryStr = $"{queryStr} and salesChannelId = @salesChannelId";
            if (filters.PriceGroupId > 0) queryStr = $"{queryStr} and priceGroupId = @priceGroupId";

            // The whole filters object supplies the parameters, so @accountId, @salesChannelId and
            // @priceGroupId come from its properties; pages follow PageIndex and PageSize, with
            // the highest id first.
            return await db.ProductGeneralFeedItems.Query(queryStr)
                .Params(filters).Paginated(filters.PageIndex, filters.PageSize, "id desc")
                .FetchAsync<ProductGeneralFeedItem, ProductGeneralFeedItemCollection>();
        }
        finally
        {
            db?.Dispose();
        }
    }
}
