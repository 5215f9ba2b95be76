/*
 * Builds and maintains site-scoped product views. Reads first try the search index unless
 * skipCache or SkipCache is set; otherwise they load each product from the database, add its
 * routes, site category links and navigation categories, and trim the result to the requested site
 * and price group. The write methods each open their own DbCentre and transaction, commit only
 * after a write reports success, and then queue catalog indexing or index directly so the search
 * copy follows. View history is searched in Elastic and joined to products loaded through
 * GetSiteProductsAsync. Index hits and products built by FetchSiteProductDataAsync both pass
 * through ResponseDataCleanUp before they are returned.
 */
using TorroZo.Common.Entities;
using TorroZo.Common.Products;
using TorroZo.Common.Sites;
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;
using Nest;
using Newtonsoft.Json;
using TorroZo.Data.Products;


namespace TorroZo.Data.Sites;

public partial class OSiteProductCommand
{
    // singles
    public static async Task<OSiteProduct> GetSiteProductAsync(long productId, long siteId = 0,
        long priceGroupId = 0, bool skipCache = false)
    {
        // Non-positive ids return null before any index or database access.
        if (productId <= 0) return null;
        OSiteProduct oSiteProduct;
        if (!skipCache)
        {
            // The index hit is used only when its Id equals productId, so an empty or mismatched
            // document falls through to the database.
            oSiteProduct = await PlatformIndex.GetFromIndexAsync<OSiteProduct>(productId);
            if (oSiteProduct is { Id: > 0 } && oSiteProduct.Id == productId)
            {
                // Index hits get the same site and price-group trimming as database results before
                // they are returned.
                ResponseDataCleanUp(oSiteProduct, siteId, priceGroupId);
                return oSiteProduct;
            }
        }

        using DbCentre db = new();
        // Reached on an index miss or when skipCache is set; the fetch already applies the
        // cleanup, so no second pass is needed here.
        oSiteProduct = await FetchSiteProductDataAsync(productId, siteId, db, priceGroupId);
        if (oSiteProduct is { Id: > 0 } && oSiteProduct.Id == productId && !skipCache)
        {
            // Indexing is queued only when skipCache is false, so a caller who bypasses the index
            // does not also trigger reindexing, while an index miss refreshes it for later calls.
            OeCore.Instance.QueueJob<Product>(JobQueueType.CatalogProductIndexing, oSiteProduct.Id);
        }

        // Null when the product cannot be loaded.
        return oSiteProduct;
    }

    // list
    public static async Task<OSiteProductCollection> GetSiteProductsAsync(SiteProductSearchQuery filters)
    {
        OSiteProductCollection oSiteProducts = new();
        // With null filters the caller gets an empty collection, not null.
        if (filters == null)
        {
            return oSiteProducts;
        }

        // Single-product shortcut: if the lookup does not return the requested id, execution falls
        // through to the general search with the same filters.
        if (filters?.ProductId > 0)
        {
            var oSiteProduct = await GetSiteProductAsync(filters.ProductId, filters.SiteId, filters.PriceGroupId,
                skipCache: filters.SkipCache);
            if (oSiteProduct?.Id == filters.ProductId)
            {
                return new OSiteProductCollection { oSiteProduct };
            }
        }

        // One built object carries both the Elastic descriptor and the SQL text, parameters and
        // ordering, so both paths apply the same filters.
        var searchDbQueryObj = await BuildProductSearchQueryAsync(filters);
        if (!filters.SkipCache)
        {
            // from elastic
            var esResponse =
                await OeCore.Instance.Elastic.SearchAsync<OSiteProduct>(searchDbQueryObj.EsSearchDescriptor);
            // An invalid search response falls back to the database instead of returning an empty
            // list.
            if (esResponse.IsValid)
            {
                // Total hit count from the search, which can exceed the number of documents in
                // this page.
                oSiteProducts.TotalRecordsCount = esResponse.Total;
                foreach (var product in esResponse.Documents)
                {
                    ResponseDataCleanUp(product, filters.SiteId, filters.PriceGroupId);
                    oSiteProducts.Add(product);
                }

                return oSiteProducts;
            }
        }

        // from db
        using DbCentre dbCentre = new();
        TorroZoDbQueryString dbQuery = dbCentre.OSiteProducts
            .Query(searchDbQueryObj.Query)
            .Params(searchDbQueryObj.ParamInput);
        // When the builder gives no ordering, "sortOrder desc" is used.
        var pageResult = await dbQuery.Paginated(filters.PageIndex, filters.PageSize,
                searchDbQueryObj.OrderBy.IsNullOrEmpty() ? "sortOrder desc" : searchDbQueryObj.OrderBy)
            .FetchAsync<OSiteProduct, OSiteProductCollection>();
        if (pageResult?.Count > 0)
        {
            OSiteProductCollection filledResult = new();
            filledResult.TotalRecordsCount = pageResult.TotalRecordsCount;
            foreach (var product in pageResult)
            {
                // Page rows are only partly populated, so each is fully loaded on the same
                // connection, with one fetch per row.
                var filledProduct =
                    await FetchSiteProductDataAsync(product, filters.SiteId, dbCentre, filters.PriceGroupId);
                // Rows that fail to load are dropped, so filledResult can hold fewer items than
                // the page while TotalRecordsCount still reflects the whole query.
                if (filledProduct?.Id == product.Id)
                {
                    filledResult.Add(filledProduct);
                    if (!filters.SkipCache)
                    {
                        // Production only queues the job; other environments index each product
                        // before the loop continues, which makes the call slower but leaves the
                        // index current at once.
                        if (OeCore.Instance.IsInProduction)
                        {
                            OeCore.Instance.QueueJob<Product>(JobQueueType.CatalogProductIndexing,
                                filledProduct.Id);
                        }
                        else
                        {
                            // index if not in production
                            await PlatformIndex.IndexItAsync(filledProduct, null, null, true, true);
                        }
                    }
                }
            }

            return filledResult;
        }

        // Reached when the page has no rows; pageResult is returned as it came back from the
        // fetch.
        return pageResult;
    }

    /// <summary>
    /// Removes a product's links to a site category and to every category listed under it as parent
    /// in vw_FlattenedEntityCategoryHierarchy, returning true only when rows were deleted.
    /// </summary>
    public static async Task<bool> DetachProductsAsync(long siteProductCategoryId, long[] productIds)
    {
        // A non-positive category id or a null or empty id array returns false without opening a
        // connection.
        if (siteProductCategoryId <= 0 || (productIds is not { Length: > 0 }))
        {
            return false;
        }

        using DbCentre db = new();
        using var transaction = await db.GetDbTransactionAsync();
        // Ids are joined into the IN list as literals while the category id is a parameter; for
        // example [5, 7] becomes "EntityId in (5,7)".
        var strSql =
            "delete from EntityCategories_SiteProduct where  (EntityCategoryId=@siteProductCategoryId or entityCategoryId in (select f.Id from vw_FlattenedEntityCategoryHierarchy f where f.parentId = @siteProductCategoryId) ) and EntityId in (" +
            string.Join(",", productIds) + ")";
        var rowsAffected = await db.EntityCategorySiteProductAssociations
            .FullQuery(strSql)
            .Params(new
            {
                siteProductCategoryId
            }).ExecuteAsync();
        // Commit happens only when at least one row was deleted; zero rows returns false, with no
        // commit and no reindexing.
        if (rowsAffected > 0)
        {
            transaction.Commit();
            foreach (long productId in productIds)
            {
                // Every requested id is queued, including ids that had no matching row.
                OeCore.Instance.QueueJob<Product>(JobQueueType.CatalogProductIndexing, productId);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Links active products to a site category, taken from a product category tree, from explicit
    /// ids or from both, and returns the newly linked products as site products.
    /// </summary>
    public static async Task<OSiteProductCollection> ImportProductsAsync(long siteId, long siteProductCategoryId,
        long productCategoryId, long[] productIds)
    {
        var result = new OSiteProductCollection();
        // Needs a site, a site category and at least one source; otherwise the empty result is
        // returned.
        if (siteId > 0 && siteProductCategoryId > 0 &&
            (productCategoryId > 0 || productIds is { Length: > 0 }))
        {
            using DbCentre db = new();
            using var transaction = await db.GetDbTransactionAsync();
            // fetch new ids
            var newIds = new List<long>();
            if (productCategoryId > 0)
            {
                // Takes products in the category or any category listed under it in
                // ProductCategories_Flat, keeps only Status 10 and leaves out products already
                // linked to the site category.
                var strSql =
                    "SELECT Id FROM Products WHERE (ProductCategoryId = @ProductCategoryId OR ProductCategoryId in (SELECT f.Id FROM ProductCategories_Flat f where f.ParentId = @ProductCategoryId)) and Status  = 10 and Id NOT IN (SELECT EntityId FROM EntityCategories_SiteProduct WHERE EntityCategoryId=@SiteProductCategoryId)";
                var categoryProductIds = (await db.FetchEnumerableAsync<long>(strSql,
                    new { SiteProductCategoryId = siteProductCategoryId, ProductCategoryId = productCategoryId })).ToList();
                if (categoryProductIds.Count > 0)
                {
                    // newIds is still empty at this point, so every id passes; the de-duplication
                    // matters in the explicit-id block.
                    var filteredProductIdsFromCategory =
                        categoryProductIds.Where(c => !newIds.Contains(c)).ToList();
                    if (filteredProductIdsFromCategory.Count > 0)
                    {
                        newIds.AddRange(filteredProductIdsFromCategory);
                    }
                }
            }

            if (productIds is { Length: > 0 })
            {
                // Explicit ids get the same Status 10 and not-yet-linked filters as the category
                // source.
                var strSql =
                    $"SELECT Id FROM Products WHERE id in ({string.Join(",", productIds)}) and Status  = 10 and Id NOT IN (SELECT EntityId FROM EntityCategories_SiteProduct WHERE EntityCategoryId=@SiteProductCategoryId)";
                var categoryProductIds =
                    (await db.FetchEnumerableAsync<long>(strSql, new { SiteProductCategoryId = siteProductCategoryId })).ToList();
                if (categoryProductIds.Count > 0)
                {
                    // fetch only ids that are not already in the new ids list
                    var filteredProductIdsFromCategory =
                        categoryProductIds.Where(c => !newIds.Contains(c)).ToList();
                    if (filteredProductIdsFromCategory.Count > 0)
                    {
                        newIds.AddRange(filteredProductIdsFromCategory);
                    }
                }
            }

            // Nothing new to link: returns before any insert, and the transaction is never
            // committed.
            if (newIds.Count <= 0)
            {
                return new OSiteProductCollection();
            }

            // One row is inserted per id; for example newIds [3, 9] inserts (3, category) and (9,
            // category).
            var strSelect = $"select id from Products where id in ({string.Join(",", newIds)})";
            var insertStrSql =
                $"INSERT INTO EntityCategories_SiteProduct(EntityId, EntityCategoryId) SELECT Id, @SiteProductCategoryId FROM ({strSelect}) as newResults";
            var rowsAffected = await db.ExecuteAsync(insertStrSql,
                new { SiteProductCategoryId = siteProductCategoryId, ProductCategoryId = productCategoryId });
            if (rowsAffected > 0)
            {
                // Commit comes before the reload below, because the reload uses its own connection
                // and needs the new links to be visible.
                transaction.Commit();
                // fetch result for new ids
                var sp = new SiteProductSearchQuery
                {
                    ProductIds = newIds.ToArray(),
                    SiteProductCategoryId = siteProductCategoryId,
                    SiteId = siteId,
                    Status = EntityStatus.Active,
                    SkipCache = true
                };
                OSiteProductCollection oSiteProducts = await GetSiteProductsAsync(sp);
                // trigger product-index for these products
                newIds.ForEach((id) =>
                {
                    // Indexing is queued here for every new id, since SkipCache kept the reload
                    // from doing it.
                    OeCore.Instance.QueueJob<Product>(JobQueueType.CatalogProductIndexing, id);
                });
                if (oSiteProducts?.Count > 0)
                {
                    result.AddRange(oSiteProducts);
                }
            }
        }

        return result;
    }

    public static async Task<ViewedOSiteProductCollection> GetViewHistorySiteProductsAsync(
        SiteProductViewHistorySearchQuery filters)
    {
        // A guest without an account returns an empty list before any search.
        if (filters.AccountId <= 0)
        {
            // nothing to lookup, since its guest user with no history
            return new ViewedOSiteProductCollection();
        }

        // The search call is synchronous, so this method blocks on Elastic before the async
        // product lookup.
        var esResponse = OeCore.Instance.Elastic.Search<OSiteProductViewHistory>(q =>
            {
                // The index name comes from the collection type, not from OSiteProductViewHistory
                // itself.
                var query = q.Index(PlatformIndex.FindDefaultSearchIndexName(typeof(OSiteProductViewHistoryCollection)));
                if (filters.PageIndex >= 0 && filters.PageSize > 0)
                {
                    // From is an offset in documents; for example page 2 with size 10 gives From
                    // 20 and Size 10. A negative index or zero size leaves paging unset, so the
                    // engine's default size applies.
                    query = query.From(filters.PageIndex * filters.PageSize).Size(filters.PageSize);
                }

                query.Query(q =>
                {
                    // Starts from match-all and ANDs one term clause for each filter that has a
                    // value.
                    var queryContainer = q.MatchAll();
                    if (filters.AccountId > 0)
                    {
                        queryContainer &= q.Term(p => p.AccountId, filters.AccountId);
                    }

                    if (filters.SiteId > 0)
                    {
                        queryContainer &= q.Term(p => p.SiteId, filters.SiteId);
                    }

                    if (filters.UserId > 0)
                    {
                        queryContainer &= q.Term(p => p.UserId, filters.UserId);
                    }

                    if (GuidUtils.IsNotNullOrEmpty(filters.CookieId))
                    {
                        queryContainer &= q.Term(p => p.CookieId, filters.CookieId);
                    }
                    if (filters.ClientFingerprint.IsNotNullOrEmpty())
                    {
                        queryContainer &= q.Term(p => p.ClientFingerprint, filters.ClientFingerprint);
                    }

                    if (DateTimeUtils.IsValidSqlDateTime(filters.ViewHistoryFromUtc))
                    {
                        // Each date bound is added as a filter clause and is inclusive, evaluated
                        // at UTC offset +00:00.
                        queryContainer &= q.Bool(b => b.Filter(q =>
                            q.DateRange(dt =>
                                dt.Field(f => f.VisitedOnUtc)
                                    .GreaterThanOrEquals(filters.ViewHistoryFromUtc ?? null)
                                    .TimeZone("+00:00"))));
                    }

                    if (DateTimeUtils.IsValidSqlDateTime(filters.ViewHistoryToUtc))
                    {
                        queryContainer &= q.Bool(b => b.Filter(q =>
                            q.DateRange(dt =>
                                dt.Field(f => f.VisitedOnUtc)
                                    .LessThanOrEquals(filters.ViewHistoryToUtc ?? null)
                                    .TimeZone("+00:00"))));
                    }

                    return queryContainer;
                });
                return query;
            }
        );
        if (esResponse.IsValid)
        {
            // Newest visits first; when there are no documents, an empty collection is used so the
            // calls below still work.
            var esResult = esResponse.Documents?.OrderByDescending(item => item.VisitedOnUtc)
                .ToBaseEntityCollection<OSiteProductViewHistory, OSiteProductViewHistoryCollection>(
                    esResponse.Documents?.Count ?? 0) ??
                           new OSiteProductViewHistoryCollection();
            // Only ProductIds is set, so other filters keep their defaults; a product viewed
            // several times appears here once per view.
            var products = await GetSiteProductsAsync(new SiteProductSearchQuery
            {
                // sort results and extract ids in order to maintain recent listing order
                ProductIds = esResult.Select(item => item.ProductId).ToArray(),
            });
            if (products?.Count > 0)
            {
                var finalResults = new ViewedOSiteProductCollection();
                products.ForEach(sp =>
                {
                    // Because esResult is sorted newest first, this picks the most recent visit
                    // for each product.
                    var matchHistory = esResult.FirstOrDefault(item => item.ProductId == sp.Id);
                    if (matchHistory is { Id: > 0 })
                    {
                        // A JSON round trip copies the product's fields into the view-specific
                        // type, which then gets the visit details.
                        var viewedProduct =
                            sp.JsonSerialize().JsonDeserialize<ViewedOSiteProduct>();
                        viewedProduct.CookieId = matchHistory.CookieId;
                        viewedProduct.VisitedOnUtc = matchHistory.VisitedOnUtc;
                        viewedProduct.UserId = matchHistory.UserId;
                        viewedProduct.ViewId = matchHistory.Id;
                        viewedProduct.VisitedProductVariantId = matchHistory.ProductVariantId;
                        finalResults.Add(viewedProduct);
                    }
                });
                return finalResults;
            }

            // Also reached when none of the viewed products could be loaded.
            return new ViewedOSiteProductCollection();
        }

        return new ViewedOSiteProductCollection();
    }

    public static async Task<bool> CreateViewHistoryAsync(OSiteProductViewHistory viewHistory)
    {
        // Requires a product, an account and at least one visitor identity: user id, cookie id or
        // client fingerprint.
        if (viewHistory?.ProductId > 0 &&
            (viewHistory.UserId > 0 || GuidUtils.IsNotNullOrEmpty(viewHistory.CookieId) || viewHistory.ClientFingerprint.IsNotNullOrEmpty()) && viewHistory.AccountId>0)
        {
            // Any visit time set by the caller is replaced with the server's UTC time.
            viewHistory.VisitedOnUtc = DateTime.UtcNow;
            using DbCentre db = new();
            using var transaction = await db.GetDbTransactionAsync();
            var createdId = await db.OSiteProductViewHistories.Insert(viewHistory).ExecuteInsertAsync();
            if (createdId > 0)
            {
                // The new id is written back onto the caller's object, and only then is the
                // transaction committed.
                viewHistory.Id = createdId;
                transaction.Commit();
                return true;
            }
        }

        return false;
    }

    public static Task<OSiteProductCollection> GetSiteProductRecommendationAsync(int pageIndex, int pageSize,
        long accountId, long productId, long productVariantId, long siteId = 0, bool includeRelatedProduct = true,
        bool includeAutoRecommendation = true
    )
    {
        // Delegates to the general search with IsNew set; a positive productId first takes the
        // single-product shortcut there.
        if (productId > 0 || productVariantId > 0)
        {
            return GetSiteProductsAsync(new SiteProductSearchQuery
            {
                PageIndex = pageIndex,
                PageSize = pageSize,
                AccountId = accountId,
                ProductId = productId,
                ProductVariantId = productVariantId,
                SiteId = siteId,
                IsNew = true
            });
        }

        // No product or variant: returns an already completed task holding an empty collection.
        return Task.FromResult(new OSiteProductCollection());
    }

    public static async Task<EntityFieldValueCollection> GetSiteProductAttributeValuesByQueryAsync(long accountId,
        long siteId, SiteProductSearchQuery filters)
    {
        if (accountId > 0 && siteId > 0 && filters != null)
        {
            // Only missing account and site values are filled, and they are written into the
            // caller's filters object.
            if (filters.AccountId <= 0)
            {
                filters.AccountId = accountId;
            }

            if (filters.SiteId <= 0)
            {
                filters.SiteId = siteId;
            }

            var searchDbQueryObj = await BuildProductSearchQueryAsync(filters);
            using DbCentre db = new();
            // Uses the same search conditions but selects only Id and does no paging, so every
            // matching product id is returned.
            var productIds = (await db.Products.Query(searchDbQueryObj.Query, null, new[] { "Id" })
                .Params(searchDbQueryObj.ParamInput)
                .FetchEnumerableAsync<long>()).ToList();
            if (productIds is { Count: > 0 })
            {
                // Resolves each product attribute value to its ClonedFromValueId; a value with
                // ClonedFromValueId 42 returns EntityFieldValue 42, and values not cloned are
                // skipped.
                var idCondition = $" id in (select pv.ClonedFromValueId from vw_ProductAttributeValues pv where pv.productId in ({string.Join(",", productIds)}) and pv.ClonedFromValueId>0)";
                return await db.EntityFieldValues.Query(idCondition)
                    .FetchAsync<EntityFieldValue, EntityFieldValueCollection>();
            }
        }

        return new EntityFieldValueCollection();
    }

    public static async Task<bool> UpdateSiteProductAndRoute(OSiteProductAndRoute opar)
    {
        // Both keys of the association row are required.
        if (opar.EntityId <= 0 || opar.EntityCategoryId <= 0)
        {
            return false;
        }

        using DbCentre db = new();
        using var transaction = await db.GetDbTransactionAsync();
        var strSql =
            "update EntityCategories_SiteProduct set IsFeatured=@IsFeatured,FeaturedExpiresOnUtc=@FeaturedExpiresOnUtc,IsNew=@IsNew,NewExpiresOnUtc=@NewExpiresOnUtc where EntityId=@EntityId and EntityCategoryId=@EntityCategoryId";
        // The flag update runs before the route checks, and its row count is not checked.
        await db.OSiteProducts.FullQuery(strSql).Params(new
        {
            opar.IsFeatured,
            opar.FeaturedExpiresOnUtc,
            opar.IsNew,
            opar.NewExpiresOnUtc,
            opar.EntityId,
            opar.EntityCategoryId
        }).ExecuteAsync();
        if (opar.Routes is { Count: > 0 })
        {
            foreach (var route in opar.Routes)
            {
                // One route with an empty expression aborts everything without commit, so the flag
                // update above is not committed either.
                if (string.IsNullOrEmpty(route.UrlExpression))
                {
                    return false;
                }

                // A route counts as duplicate when another route on the same site, with a
                // different Id, has the same UrlExpression.
                var existing = await db.OSiteRoutes.Query("SiteId=@SiteId and UrlExpression=@UrlExpression and Id<>@Id")
                    .Params(new
                        { route.SiteId, route.UrlExpression, route.Id })
                    .FetchAsync<OSiteRoute>();
                if (existing != null)
                {
                    // not a unique route ---> rollback
                    return false;
                }

                // replace
                await db.OSiteRoutes.Update(route, "Id = @Id").ExecuteAsync();
            }
        }

        // Reached only when every route passed the checks, or when there were no routes.
        transaction.Commit();
        return true;
    }

    private static async Task<OSiteProduct> FetchSiteProductDataAsync(long siteProductId, long siteId,
        DbCentre db = null, long priceGroupId = 0)
    {
        // Non-positive ids return null before any query.
        if (siteProductId <= 0)
        {
            return null;
        }

        // Loads the base product through ProductCommand before converting it; when the overload
        // below gets a null db it returns null even if this load succeeded.
        var oProduct = await Data.Products.ProductCommand.GetProductAsync(siteProductId, 0, priceGroupId, true);
        if (oProduct is { Id: > 0 })
        {
            return await FetchSiteProductDataAsync(oProduct, siteId, db, priceGroupId);
        }

        return null;
    }

    /// <summary>
    /// This creates the site product object, the product object passed must be prepopuated partially. Onlykeep the product model that needs to be converted to site product model in order to populate
    /// </summary>
    /// <returns></returns>
    private static async Task<OSiteProduct> FetchSiteProductDataAsync(Product product, long siteId, DbCentre db, long priceGroupId = 0)
    {
        // Converts an already fetched product into a site product, attaching routes, category
        // associations and navigation categories on the given connection.
        var whereClause = "";
        // Fills in the rest of the product data first; it may return null when the product cannot
        // be loaded.
        product = await Data.Products.ProductCommand.FetchProductDataAsync(product, db, priceGroupId);
        if (!(product?.Id > 0) || db == null)
        {
            return null;
        }
        // convert product to oproduct
        var siteProduct = product.JsonSerialize()?.JsonDeserialize<OSiteProduct>();

        if (siteProduct?.Id == product.Id)
        {
            // Routes for every site are loaded here; ResponseDataCleanUp later trims them to
            // siteId.
            siteProduct.Permalinks =
                await db.OSiteRoutes.Query(" productId = @productId")
                    .Params(new { productId = product.Id })
                    .FetchAsync<OSiteRoute, OSiteRouteCollection>();
            whereClause = " EntityId = @Id ";
            if (siteId > 0)
            {
                // With a site, association rows are limited to categories that appear in that
                // site's navigation.
                whereClause +=
                    " and entityCategoryId in (select nav.entityCategoryId from entityCategories_siteNavigation nav where nav.entityId=@siteId)";
            }

            siteProduct.SiteProductCategoryAssociations =
                await db.EntityCategorySiteProductAssociations.Query(whereClause)
                    .Params(new
                    {
                        Id = siteProduct.Id,
                        siteId = siteId
                    })
                    .FetchAsync<OSiteProductCategoryAssociation, OSiteProductCategoryAssociationCollection>();
            // Navigation items for every category the product is linked to, from any site.
            siteProduct.AssociatedSiteProductCategories =
                await db.OSiteNavigationItems
                    .Query(" id in (select esp.entityCategoryId from EntityCategories_SiteProduct esp where esp.entityId = @Id)")
                    .Params(new { Id = product.Id })
                    .FetchAsync<OSiteNavigationItem, OSiteNavigationItemCollection>();
            if (siteProduct.AssociatedSiteProductCategories?.Count > 0)
            {
                siteProduct.ParentSiteProductCategories = new OSiteNavigationItemCollection();
                foreach (var item in siteProduct.AssociatedSiteProductCategories)
                {
                    // One query per linked category loads its ancestors from the flattened
                    // hierarchy; ancestors are de-duplicated by Id, so categories A and B under
                    // parent P add P once.
                    var parentNav = await db.OSiteNavigationItems
                        .Query(
                            " id in (select f.parentId from vw_FlattenedEntityCategoryHierarchy f where f.id = @Id and f.parentId is not null)")
                        .Params(new { Id = item.Id })
                        .FetchAsync<OSiteNavigationItem, OSiteNavigationItemCollection>();
                    if (parentNav?.Count > 0)
                    {
                        parentNav.ForEach(nav =>
                        {
                            if (siteProduct.ParentSiteProductCategories.Count(pn => pn.Id == nav.Id) <= 0)
                            {
                                siteProduct.ParentSiteProductCategories.Add(nav);
                            }
                        });
                    }
                }
            }
        }

        // Also reached when the conversion failed; the cleanup returns at once for a null product.
        ResponseDataCleanUp(siteProduct, siteId, priceGroupId);
        return siteProduct;
    }

    /// <summary>
    /// Changes the product in place to trim site, picture, price and variant data; a null product
    /// or non-positive Id is left untouched.
    /// </summary>
    private static void ResponseDataCleanUp(OSiteProduct product, long siteId = 0, long priceGroupId = 0)
    {
        if (product == null || product.Id <= 0)
        {
            return;
        }

        // keep site navigation, routes and product info, do not expose sensitive data
        // navigation items
        if (siteId > 0)
        {
            var matchingSiteNavigationItems =
                product.AssociatedSiteProductCategories?.Where(item => item.SiteId == siteId).ToList();
            // The collection is replaced only when some items were dropped; for example 3
            // categories with 2 on siteId leaves 2. A null collection gives two null counts, which
            // are equal, so it is not changed.
            if (matchingSiteNavigationItems?.Count != product.AssociatedSiteProductCategories?.Count)
            {
                // some sitenavitems didnt match requested site, remove them
                product.AssociatedSiteProductCategories = new OSiteNavigationItemCollection();
                if (matchingSiteNavigationItems?.Count > 0)
                {
                    product.AssociatedSiteProductCategories.AddRange(matchingSiteNavigationItems);
                }
            }

            // remove nav items not relating to this site
            var matchingSiteParentNavigationItems =
                product.ParentSiteProductCategories?.Where(item => item.SiteId == siteId).ToList();
            // Parent categories are trimmed to the site by the same count comparison.
            if (matchingSiteParentNavigationItems?.Count != product.ParentSiteProductCategories?.Count)
            {
                // some sitenavitems didnt match requested site, remove them
                product.ParentSiteProductCategories = new OSiteNavigationItemCollection();
                if (matchingSiteParentNavigationItems?.Count > 0)
                {
                    product.ParentSiteProductCategories.AddRange(matchingSiteParentNavigationItems);
                }
            }

            var matchingSiteRoutes =
                product.Permalinks?.Where(item => item.SiteId == siteId).ToList();
            // Routes are trimmed the same way, so a product with no route on the site ends with an
            // empty collection.
            if (matchingSiteRoutes?.Count != product.Permalinks?.Count)
            {
                // some routes didnt match requested site, remove them
                product.Permalinks = new OSiteRouteCollection();
                if (matchingSiteRoutes?.Count > 0)
                {
                    product.Permalinks.AddRange(matchingSiteRoutes);
                }
            }
        }

        // clone active images
        var pics = new ProductPictureCollection();
        // Keeps product-level pictures only, meaning variant id 0, a positive product id and an
        // active product status, and drops repeated Ids.
        var matchingPictures = product.Pictures?.Where(item =>
            item.ProductId > 0 && item.ProductVariantId == 0 && item.ProductStatus == EntityStatus.Active);
        matchingPictures?.ToList()?.ForEach(item =>
        {
            if (pics.All(v => v.Id != item.Id))
            {
                pics.Add(item);
            }
        });
        // Pictures is always replaced, so a null collection becomes an empty one.
        product.Pictures = pics;
        // keep tier prices related to only given price group
        if (priceGroupId > 0)
        {
            // Only tier prices for the given group are kept; the original TotalRecordsCount is
            // carried over to the new collection.
            var matchingTierPrices = product.TierPrices
                ?.Where(item =>
                    item.TierPriceGroupId == priceGroupId)
                .ToList();
            if (matchingTierPrices?.Count != product.TierPrices?.Count)
            {
                // some tier prices didnt match requested price group, remove them
                product.TierPrices = matchingTierPrices.ToBaseEntityCollection<TierPrice, TierPriceCollection>(
                    product.TierPrices?.TotalRecordsCount ?? 0);
            }
        }
        //remove wrong unit prices
        if (product.PreviousUnitPrice != null &&
            product.CurrentUnitPrice?.Id != product.PreviousUnitPrice.Id)
        {
            product.PreviousUnitPrice = null;
        }

        if (product.Variants?.Count > 0)
        {
            foreach (var v in product.Variants)
            {
                // Each variant gets the price-group cleanup, while site trimming applies only at
                // product level.
                ProductVariantCommand.ResponseDataCleanUp(v, priceGroupId);
            }
        }
    }

    public static async Task<OSiteProductCategoryAssociation> UpdateSiteProductCategoryAssociationAsync(
        OSiteProductCategoryAssociation association)
    {
        // Both keys must be positive; otherwise null is returned.
        if (association is { EntityId: > 0, EntityCategoryId: > 0 })
        {
            var condition = "entityId = @entityId and entityCategoryId = @entityCategoryId";
            using DbCentre db = new DbCentre();
            using (var trans = await db.GetDbTransactionAsync())
            {
                // The existing row must be found before anything is updated.
                var oCategoryAssociation = await db.EntityCategorySiteProductAssociations.Query(condition)
                    .Params(new { entityId = association.EntityId, entityCategoryId = association.EntityCategoryId })
                    .FetchAsync<OSiteProductCategoryAssociation>();
                if (oCategoryAssociation?.EntityId == association.EntityId)
                {
                    // Dates that SQL cannot store are replaced with DateTime.MaxValue before the
                    // update.
                    if (!DateTimeUtils.IsValidSqlDateTime(association.FeaturedExpiresOnUtc))
                    {
                        association.FeaturedExpiresOnUtc = DateTime.MaxValue;
                    }

                    if (!DateTimeUtils.IsValidSqlDateTime(association.NewExpiresOnUtc))
                    {
                        association.NewExpiresOnUtc = DateTime.MaxValue;
                    }

                    // Only the four listed columns are written, and the same key condition
                    // applies.
                    var queryResult = await db.EntityCategorySiteProductAssociations
                        .Update(association, condition, ["IsFeatured", "FeaturedExpiresOnUtc", "IsNew", "NewExpiresOnUtc"])
                        .Params(association)
                        .ExecuteAsync();
                    if (queryResult > 0)
                    {
                        trans.Commit();
                        // Reloads the product with default arguments, so the index copy is used
                        // when present, patches the association in memory and reindexes directly
                        // rather than queueing a job.
                        var oSiteProduct = await GetSiteProductAsync(association.EntityId);
                        if (oSiteProduct != null)
                        {
                            if (oSiteProduct.SiteProductCategoryAssociations == null)
                            {
                                oSiteProduct.SiteProductCategoryAssociations = new OSiteProductCategoryAssociationCollection();
                            }

                            if (oSiteProduct.SiteProductCategoryAssociations.Count == 0)
                            {
                                // Products with no associations get the updated one added.
                                oSiteProduct.SiteProductCategoryAssociations.Add(association);
                            }
                            else
                            {
                                // Otherwise the matching entry is changed in place, and entries
                                // that do not match are left alone.
                                oSiteProduct.SiteProductCategoryAssociations.ForEach(o =>
                                {
                                    if (o.EntityId == association.EntityId &&
                                        o.EntityCategoryId == association.EntityCategoryId)
                                    {
                                        o.IsNew = association.IsNew;
                                        o.IsFeatured = association.IsFeatured;
                                        o.NewExpiresOnUtc = association.NewExpiresOnUtc;
                                        o.FeaturedExpiresOnUtc = association.FeaturedExpiresOnUtc;
                                    }
                                });
                            }

                            await PlatformIndex.IndexItAsync(oSiteProduct, null, null, true, true);
                        }

                        // The association is returned even when the product reload returned null.
                        return association;
                    }
                }
            }
        }

        // Null means missing keys, no existing row or no rows updated.
        return null;
    }
}
