/*
 * Builds a site product search as a SQL condition and an Elasticsearch request from one filter
 * object. The SQL side starts from 1 = 1 so that each filter can append its own and clause.
 * Status, AccountId, ProductId and ProductIds narrow both sides, while the site, category, variant
 * and new filters exist only as SQL subqueries, so the search request ignores them.
 */
using Nest;
using TorroZo.Common.Sites;

namespace TorroZo.Data.Sites;

public partial class OSiteProductCommand
{
    // The same condition serves OSiteProducts and Products: it reads only Id, Status and AccountId.
    private static async Task<TorroZoEntitySearchDbQuery<OSiteProduct>> BuildProductSearchQueryAsync(
        SiteProductSearchQuery filters)
    {
        // Every filter value is passed as a parameter even when its filter is off; the SQL refers
        // only to those whose clause it appends.
        var searchDbQueryObj = new TorroZoEntitySearchDbQuery<OSiteProduct>
        {
            Query = " 1 = 1",
            EsQueryDescriptor = new QueryContainerDescriptor<OSiteProduct>(),
            EsQueryContainer = new QueryContainer(),
            ParamInput = new Dictionary<string, object>
            {
                { nameof(filters.Status), filters.Status },
                { nameof(filters.AccountId), filters.AccountId },
                { nameof(filters.SiteId), filters.SiteId },
                { nameof(filters.SiteProductCategoryId), filters.SiteProductCategoryId },
                { nameof(filters.ProductId), filters.ProductId },
                { nameof(filters.ProductIds), filters.ProductIds },
                { nameof(filters.ProductVariantId), filters.ProductVariantId }
            }
        };

        // The search side compares the numeric value of the status.
        if (filters.Status.HasValue)
        {
            searchDbQueryObj.Query += " and status = @Status";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.Term(p => p.Status,
                (int)filters.Status);
        }

        if (filters.AccountId > 0)
        {
            searchDbQueryObj.Query += " and accountId = @AccountId";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.Term(p => p.AccountId,
                filters.AccountId);
        }

        // Keeps products filed under any category that EntityCategories_SiteNavigation links to
        // the site.
        if (filters.SiteId > 0)
        {
            searchDbQueryObj.Query +=
                " and Id in (select sp.EntityId from EntityCategories_SiteProduct sp where sp.EntityCategoryId in (select nav.EntityCategoryId from EntityCategories_SiteNavigation nav where nav.EntityId = @SiteId))";
        }

        // Matches products in the category itself or in any category that the flattened hierarchy
        // view lists with it as parentId; for category 5 with child 8, products in 5 or 8 match.
        if (filters.SiteProductCategoryId > 0)
        {
            searchDbQueryObj.Query +=
                " and Id in (select sp.EntityId from EntityCategories_SiteProduct sp where sp.EntityCategoryId = @SiteProductCategoryId or sp.EntityCategoryId in (select f.Id from vw_FlattenedEntityCategoryHierarchy f where f.parentId = @SiteProductCategoryId))";
        }

        // ProductId and ProductIds both narrow by id on each side; given together, a product must
        // meet both.
        if (filters.ProductId > 0)
        {
            searchDbQueryObj.Query += " and Id = @ProductId";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.Ids(i => i.Values(filters.ProductId));
        }

        if (filters.ProductIds is { Length: > 0 })
        {
            // Written without parentheses because Dapper expands an array parameter into a
            // parenthesised list.
            searchDbQueryObj.Query += " and Id in @ProductIds";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.Ids(i => i.Values(filters.ProductIds));
        }

        // Keeps the product that owns the variant, so the result is that product, not the variant.
        if (filters.ProductVariantId > 0)
        {
            searchDbQueryObj.Query += " and Id in (select pv.ProductId from ProductVariants pv where pv.Id = @ProductVariantId)";
        }

        // A product is new while IsNew is set and its expiry is not yet past; a null expiry counts
        // as now, so it never expires.
        if (filters.IsNew)
        {
            searchDbQueryObj.Query +=
                " and Id in (select sp.EntityId from EntityCategories_SiteProduct sp where sp.IsNew = 1 and isnull(sp.NewExpiresOnUtc, sysutcdatetime()) >= sysutcdatetime())";
        }

        searchDbQueryObj.EsSearchDescriptor = new SearchDescriptor<OSiteProduct>()
            .Index(PlatformIndex.FindDefaultSearchIndexName(typeof(OSiteProduct)))
            .Query(q => searchDbQueryObj.EsQueryContainer);
        // Paging applies only to the search request: page 2 of 25 skips 50 hits, and without a
        // positive page size it takes up to 10000 hits.
        searchDbQueryObj.EsSearchDescriptor = filters.PageIndex >= 0 && filters.PageSize > 0
            ? searchDbQueryObj.EsSearchDescriptor.From(filters.PageIndex * filters.PageSize).Size(filters.PageSize)
            : searchDbQueryObj.EsSearchDescriptor.Size(10000);
        return searchDbQueryObj;
    }
}
