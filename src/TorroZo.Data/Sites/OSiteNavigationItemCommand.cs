/*
 * Reads and writes site navigation items, which are stored as EntityCategories rows plus an
 * EntityCategories_SiteNavigation association row matched on EntityId and EntityCategoryId, and
 * keeps a copy of them in an Elasticsearch index. Reads try the index first unless skipCache or
 * SkipCache is set. On a miss they fall back to SQL through DbCentre and pass each row through
 * FetchSiteNavItemDataAsync to attach language associations, pictures, counts and permalinks. They
 * then put the result back in the index: by a queued ReIndexEntity job in production, or directly
 * otherwise. Create and update commit their transaction only after every step succeeds, then
 * reload the item and queue reindex jobs for it and its site. The search builders turn one filter
 * object into both a SQL WHERE text and an Elasticsearch query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Nest;
using TorroZo.Common;
using TorroZo.Common.Entities;
using TorroZo.Common.Sites;
using TorroZo.Common.Storage;
using TorroZo.Common.Workflows;
using TorroZo.Data.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Sites;

/// <summary>
/// Holds only static methods. The public ones open their own DbCentre when they reach the database,
/// while FetchSiteNavItemDataAsync runs its queries on the caller's DbCentre.
/// </summary>
public class OSiteNavigationItemCommand
{
    /// <summary>
    /// Builds the SQL WHERE text and the Elasticsearch query side by side from the same filters, so
    /// that the SQL fallback in GetNavigationItemsAsync selects roughly what the index would. A
    /// filter added to one side must be added to the other as well, or results will differ
    /// depending on whether the cache was hit.
    /// </summary>
    private static TorroZoEntitySearchDbQuery<OSiteNavigationItem> BuildSearchQuery(
        OSiteNavigationItemSearchQuery filters)
    {
        // ParamInput always carries every filter value, whether or not a clause ends up using it.
        // The SQL clauses below refer to these entries by the same names, for example @SiteId and
        // @NameKeywords.
        var searchDbQueryObj = new TorroZoEntitySearchDbQuery<OSiteNavigationItem>
        {
            Query = string.Empty,
            EsQueryDescriptor = new QueryContainerDescriptor<OSiteNavigationItem>(),
            EsQueryContainer = new QueryContainer(),
            EsQuerySorts = new List<ISort>(),
            ParamInput = new Dictionary<string, object>
            {
                { nameof(filters.Status), filters.Status },
                { nameof(filters.SiteId), filters.SiteId },
                { nameof(filters.Id), filters.Id },
                { nameof(filters.MenuId), filters.MenuId },
                { nameof(filters.ParentId), filters.ParentId },
                { nameof(filters.LanguageId), filters.LanguageId },
                { nameof(filters.NameKeywords), filters.NameKeywords }
            }
        };

        searchDbQueryObj.EsSearchDescriptor =
            new SearchDescriptor<OSiteNavigationItem>().Index(PlatformIndex.FindDefaultSearchIndexName(typeof(OSiteNavigationItem)));
        // The " 1 = 1" seed lets every later clause start with " and" whether or not an earlier
        // clause was added.
        searchDbQueryObj.Query = " 1 = 1";

        // PageIndex is zero-based. For example, PageIndex 2 with PageSize 20 gives From 40 and
        // Size 20, which is the third page.
        if (filters.PageIndex >= 0 && filters.PageSize > 0)
        {
            searchDbQueryObj.EsSearchDescriptor = searchDbQueryObj.EsSearchDescriptor
                .Size(filters.PageSize)
                .From(filters.PageIndex * filters.PageSize);
        }
        else
        {
            // Without valid paging, the size is capped at 10000 hits, which is Elasticsearch's
            // default maximum result window.
            searchDbQueryObj.EsSearchDescriptor = searchDbQueryObj.EsSearchDescriptor
                .Size(10000);
        }


        if (filters.SiteId > 0)
        {
            searchDbQueryObj.Query += " and SiteId = @SiteId";
            // ANDing onto the initially empty QueryContainer leaves just this term. Every later
            // filter is ANDed in the same way.
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor
                .Term(p => p.SiteId, filters.SiteId);
        }

        // On the index side, Id matches either the document's own Id or any entityCategoryId in
        // its languageAssociations. The SQL side matches only the row Id.
        if (filters.Id > 0)
        {
            searchDbQueryObj.Query += " and Id = @Id";
            var filterQueryId = searchDbQueryObj.EsQueryDescriptor.Term(q => q.Id, filters.Id);
            // The || operator on query containers produces a bool query whose should clauses need
            // only one match.
            filterQueryId = filterQueryId || searchDbQueryObj.EsQueryDescriptor.Term(
                               "languageAssociations.entityCategoryId", filters.Id);
            
            searchDbQueryObj.EsQueryContainer &= filterQueryId;
        }

        if (filters.MenuId > 0)
        {
            searchDbQueryObj.Query += " and SiteMenuId = @MenuId";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.Term(p => p.SiteMenuId, filters.MenuId);
        }

        if (filters.LanguageId > 0)
        {
            searchDbQueryObj.Query += " and languageId = @LanguageId";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.Term(p => p.LanguageId, filters.LanguageId);
        }

        // ParentId is nullable, so a value of 0 still filters. isnull(parentId,0) = 0 selects
        // top-level items. The subquery also accepts items whose parent is any category linked
        // through EntityCategories_Language to @ParentId, whether as the translated copy or as the
        // original.
        if (filters.ParentId.HasValue)
        {
            searchDbQueryObj.Query += " and        (        isnull(parentId,0) = @ParentId        or        parentId in         (select entityCategoryId from EntityCategories_Language where @parentId in (entityCategoryId, originalEntityCategoryId)))";
            var filterQueryParentId = searchDbQueryObj.EsQueryDescriptor.Term(p => p.ParentId, filters.ParentId);
            filterQueryParentId = filterQueryParentId || searchDbQueryObj.EsQueryDescriptor.Term(
                                      "parentLanguageAssociations.entityCategoryId", filters.ParentId);

            var filterQueryParentOriginalCat = filterQueryParentId;
            // The result is a three-way OR on the index side: ParentId itself, or the parent's
            // language association as entityCategoryId, or as originalEntityCategoryId. This
            // mirrors the SQL subquery.
            filterQueryParentOriginalCat = filterQueryParentOriginalCat || searchDbQueryObj.EsQueryDescriptor.Term(
                "parentLanguageAssociations.originalEntityCategoryId", filters.ParentId);
            searchDbQueryObj.EsQueryContainer &= filterQueryParentOriginalCat;
        }

        // An explicit Status matches exactly. With no Status, every status except Deleted is
        // returned, so deleted items only appear when Deleted is asked for.
        if (filters.Status.HasValue)
        {
            searchDbQueryObj.Query += " and status = @Status ";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.Term(c => c.Status,
                (int)filters.Status);
        }
        else
        {
            // The enum is written into the SQL as an integer literal rather than as a parameter.
            searchDbQueryObj.Query += " and status != " + (int)EntityStatus.Deleted;
            searchDbQueryObj.EsQueryContainer &=
                searchDbQueryObj.EsQueryDescriptor.Bool(c =>
                    c.MustNot(q => q.Term(p => p.Status, (int)EntityStatus.Deleted)));
        }

        // SQL LIKE matches any substring of name. The index side uses phrase matching on the
        // analysed Name field, so the two can disagree for partial words.
        if (filters.NameKeywords.IsNotNullOrEmpty())
        {
            searchDbQueryObj.Query += " and (name like '%' + @NameKeywords + '%') ";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor
                .MatchPhrase(q => q.Field(p => p.Name).Query(filters.NameKeywords));
        }

        // OrderBy feeds the SQL pagination, and EsQuerySorts feeds the index sort. Both sort by
        // sortOrder ascending.
        searchDbQueryObj.OrderBy = "sortOrder asc";
        searchDbQueryObj.EsQuerySorts.Add(new FieldSort
        {
            Field = "sortOrder",
            Order = SortOrder.Ascending
        });

        // The query lambda returns the container built up above. The sort lambda replays
        // EsQuerySorts, using each FieldSort's Field as its SortKey.
        searchDbQueryObj.EsSearchDescriptor = searchDbQueryObj.EsSearchDescriptor
            .Query(q => searchDbQueryObj.EsQueryContainer)
            .Sort(ds =>
            {
                foreach (var sort in searchDbQueryObj.EsQuerySorts)
                {
                    if (sort.Order == SortOrder.Ascending)
                    {
                        ds.Ascending(sort.SortKey);
                    }
                    else
                    {
                        ds.Descending(sort.SortKey);
                    }
                }

                return ds;
            });

        return searchDbQueryObj;
    }

    /// <summary>
    /// Returns an empty collection when filters is null or SiteId is negative. SiteId 0 passes this
    /// check and searches without a site filter.
    /// </summary>
    public static async Task<OSiteNavigationItemCollection> GetNavigationItemsAsync(OSiteNavigationItemSearchQuery filters)
    {
        var result = new OSiteNavigationItemCollection();
        if (filters?.SiteId >= 0)
        {
            var query = BuildSearchQuery(filters);
            // An invalid index response, such as a failed request, is not returned. It falls
            // through to the SQL path below.
            if (!filters.SkipCache)
            {
                var esResult = await OeCore.Instance.Elastic.SearchAsync<OSiteNavigationItem>(query.EsSearchDescriptor);
                if (esResult.IsValid)
                {
                    result.TotalRecordsCount = esResult.Total;
                    result.AddRange(esResult.Documents);
                    return result;
                }
            }

            // The DbCentre is disposed when the method returns, after the enrichment queries below
            // have finished.
            using var db = new DbCentre();
            result = await db.OSiteNavigationItems
                .Query(query.Query)
                .Params(query.ParamInput)
                .Paginated(filters.PageIndex, filters.PageSize, orderBy: query.OrderBy)
                .FetchAsync<OSiteNavigationItem, OSiteNavigationItemCollection>();
            // When SQL finds no rows, control reaches the final line and a new empty collection is
            // returned.
            if (result?.Count > 0)
            {
                // filteredResult keeps the SQL total count, which covers all pages, while holding
                // only the items of this page.
                var filteredResult = new OSiteNavigationItemCollection()
                {
                    TotalRecordsCount = result.TotalRecordsCount
                };

                foreach (var item in result)
                {
                    // FetchSiteNavItemDataAsync sets properties on the instance it is given and
                    // returns that same instance. The objects in result are therefore enriched
                    // too, and the indexing below sees the loaded data. It runs up to eight
                    // queries per item, one item after another.
                    var resItem = await FetchSiteNavItemDataAsync(item, db);
                    filteredResult.Add(resItem);
                }

                if (!filters.SkipCache)
                {
                    // In production, reindexing is queued per item plus once for the site.
                    // Elsewhere, each item is indexed before the method returns.
                    if (OeCore.Instance.IsInProduction)
                    {
                        result.ForEach(item =>
                            OeCore.Instance.QueueJob<OSiteNavigationItem>(JobQueueType.ReIndexEntity, item.Id));
                        OeCore.Instance.QueueJob<OSite>(JobQueueType.ReIndexEntity, filters.SiteId);
                    }
                    else
                    {
                        foreach (var item in result)
                        {
                            await PlatformIndex.IndexItAsync(item);
                        }
                    }
                }

                return filteredResult;
            }
        }

        return new OSiteNavigationItemCollection();
    }

    /// <summary>
    /// Proceeds only for a site-type item with a positive AccountId and EntityId; otherwise it
    /// returns null. Any failing step returns null before Commit, so the using disposes the
    /// transaction uncommitted.
    /// </summary>
    public static async Task<OSiteNavigationItem> CreateNavigationItemAsync(OSiteNavigationItem newNavItem,
        bool enforceStatusActive = true)
    {
        if (newNavItem?.AccountId > 0 && newNavItem.EntityId > 0 && newNavItem.EntityType == EntityType.Site)
        {
            // With the default enforceStatusActive, any Status the caller set on the category is
            // replaced by Active.
            if (enforceStatusActive)
            {
                newNavItem.Status = EntityStatus.Active;
            }
                
            using var centre = new DbCentre();
            using var transaction = await centre.GetDbTransactionAsync();
            var newId =
                await EntityCategoryCommand.CreateNewCategoryInDbAsync(
                    newNavItem, centre); // entity category_record created here
            if (newId <= 0)
            {
                return null;
            }

            // add page record in EntityCategories_SiteNavigation with this newId
            var updateAssociation = new OSiteNavigationItemAssociation
            {
                EntityCategoryId = newId,
                EntityId = newNavItem.EntityId,
                SiteContentType = newNavItem.SiteContentType,
                SiteMenuId = newNavItem.SiteMenuId,
                IsSiteHomePage = newNavItem.IsSiteHomePage,
                HideInDisplay = newNavItem.HideInDisplay,
                FeatureDescription = newNavItem.FeatureDescription,
                FeaturePictureId = newNavItem.FeaturePictureId,
                SiteProductId = newNavItem.SiteProductId,
                SiteContentId = newNavItem.SiteContentId,
                SitePostCategoryId = newNavItem.SitePostCategoryId,
                Html = newNavItem.Html,
                HtmlContent = newNavItem.HtmlContent,
                Status = EntityStatus.Active,
                CssClasses = newNavItem.CssClasses,
                IsPromotionPage = newNavItem.IsPromotionPage,
                PromotionIdsInString = newNavItem.PromotionIdsInString
            };
            // This is an update, not an insert. It succeeds only if a row for this EntityId and
            // the new category id already exists. If none does, creation is abandoned with null.
            if (await centre.EntityCategorySiteNavigationItemAssociation
                    .Update(updateAssociation, "EntityId=@EntityId and EntityCategoryId=@EntityCategoryId").ExecuteAsync() <= 0)
            {
                return null;
            }

            // SiteProductId links the new category to a product through a separate association
            // row. A failed insert abandons the whole creation.
            if (updateAssociation.SiteProductId > 0)
            {
                var updateSiteProduct = centre.EntityCategorySiteProductAssociations.Insert(
                    new EntityCategoryAssociation
                    {
                        Status = EntityStatus.Active,
                        EntityId = updateAssociation.SiteProductId,
                        EntityCategoryId = newId
                    }, null, null, true);
                if (await updateSiteProduct.ExecuteAsync() <= 0)
                {
                    return null;
                }
            }

            // A translation is recorded only when both LanguageId and OriginalCategoryId are set.
            // The link makes the new id the copy of OriginalCategoryId in that language.
            if (newNavItem.LanguageId > 0 && newNavItem.OriginalCategoryId > 0)
            {
                var updateLanguageAssociation = centre.EntityCategoryLanguageAssociations.Insert(
                    new EntityCategoryLanguageAssociation
                    {
                        Status = EntityStatus.Active,
                        LanguageId = newNavItem.LanguageId,
                        EntityCategoryId = newId,
                        OriginalEntityCategoryId = newNavItem.OriginalCategoryId
                    }, null, null, true);

                if (await updateLanguageAssociation.ExecuteAsync() <= 0)
                {
                    return null;
                }
            }

            // Keeps at most one home page per EntityId by clearing the flag on every other
            // association row of the same EntityId.
            if (updateAssociation.IsSiteHomePage)
            {
                // check and mark others as false - for same site
                await centre.EntityCategorySiteNavigationItemAssociation
                    .FullQuery(
                        "Update EntityCategories_SiteNavigation Set isSiteHomePage=0 where EntityId=@EntityId and EntityCategoryId<>@EntityCategoryId")
                    .Params(new { newNavItem.EntityId, EntityCategoryId = newId })
                    .ExecuteAsync();
            }

            // Commit comes before the reload, so the read below sees the new rows.
            transaction.Commit();
            // The caller's object is replaced by the stored row, so values filled in by the
            // database take effect from here on.
            newNavItem = await centre.OSiteNavigationItems.Query("Id = @newId").Params(new { newId })
                .FetchAsync<OSiteNavigationItem>();
            newNavItem = await FetchSiteNavItemDataAsync(newNavItem, centre);
            // The item is indexed immediately and also queued for reindexing.
            await PlatformIndex.IndexItAsync(newNavItem);
            OeCore.Instance.QueueJob<OSiteNavigationItem>(JobQueueType.ReIndexEntity, newNavItem.Id);

            // The parent is re-read from SQL with skipCache, indexed directly, and queued for
            // reindexing.
            if (newNavItem.ParentId > 0)
            {
                var parentItem = await GetNavigationItemAsync(newNavItem.ParentId, skipCache: true);
                if (parentItem != null && parentItem.Id > 0)
                {
                    await PlatformIndex.IndexItAsync(parentItem);
                }

                OeCore.Instance.QueueJob<OSiteNavigationItem>(JobQueueType.ReIndexEntity, newNavItem.ParentId);
            }

            OeCore.Instance.QueueJob<OSite>(JobQueueType.ReIndexEntity, newNavItem.SiteId);
            // Reads through the cache path without skipCache, so the answer can come from the
            // index document written above.
            return await GetNavigationItemAsync(newId);
        }

        return null;
    }

    /// <summary>
    /// Requires a positive Id, AccountId and EntityId on a site-type item. Otherwise, or when
    /// either update touches no rows, it returns null with the transaction uncommitted, which
    /// discards the category update.
    /// </summary>
    public static async Task<OSiteNavigationItem> UpdateNavigationItemAsync(OSiteNavigationItem navItem)
    {
        if (navItem?.Id > 0 && navItem.AccountId > 0 && navItem.EntityId > 0 &&
            navItem.EntityType == EntityType.Site)
        {

            using var centre = new DbCentre();
            using var transaction = await centre.GetDbTransactionAsync();
            // The stored parent is read before the update overwrites it, because both the old and
            // the new parent need their child flags recomputed.
            var originalProductParentId = await centre.ExecuteScalarAsync<long>("select parentId from EntityCategories where id=@Id", new { navItem.Id} );
            var updateProduct = centre.EntityCategories
                .Update(navItem, "Id=@Id");
            if (await updateProduct.ExecuteAsync() > 0)
            {
                // When the parent changes, for example from 5 to 8, UpdateHasChildAsync runs for
                // 5, for 8 and for the item itself.
                if (navItem.ParentId != originalProductParentId)
                {
                    if (originalProductParentId > 0)
                    {
                        await EntityCategoryCommand.UpdateHasChildAsync(centre, originalProductParentId);
                    }

                    if (navItem.ParentId > 0)
                    {
                        await EntityCategoryCommand.UpdateHasChildAsync(centre, navItem.ParentId);
                    }

                    await EntityCategoryCommand.UpdateHasChildAsync(centre, navItem.Id);
                }

                // The association row is updated with Status forced to Active. Unlike create, no
                // product or language association rows are written here.
                var updateMediaQuery = centre.EntityCategorySiteNavigationItemAssociation.Update(
                    new OSiteNavigationItemAssociation
                    {
                        EntityCategoryId = navItem.Id,
                        EntityId = navItem.EntityId,
                        SiteContentId = navItem.SiteContentId,
                        SiteContentType = navItem.SiteContentType,
                        SitePostCategoryId = navItem.SitePostCategoryId,
                        SiteMenuId = navItem.SiteMenuId,
                        IsSiteHomePage = navItem.IsSiteHomePage,
                        HideInDisplay = navItem.HideInDisplay,
                        FeaturePictureId = navItem.FeaturePictureId,
                        FeatureDescription = navItem.FeatureDescription,
                        Html = navItem.Html,
                        Status = EntityStatus.Active,
                        CssClasses = navItem.CssClasses,
                        HtmlContent = navItem.HtmlContent,
                        IsPromotionPage = navItem.IsPromotionPage,
                        SiteProductId = navItem.SiteProductId,
                        PromotionIdsInString = navItem.PromotionIdsInString
                    }, "EntityCategoryId=@EntityCategoryId and EntityId=@EntityId");
                if (await updateMediaQuery.ExecuteAsync() > 0)
                {
                    // Setting the home page flag clears it on every other association row with the
                    // same EntityId.
                    if (navItem.IsSiteHomePage)
                    {
                        // check and mark others as false - for same site
                        await centre.EntityCategorySiteNavigationItemAssociation
                            .FullQuery(
                                "Update EntityCategories_SiteNavigation Set isSiteHomePage=0 where EntityId=@EntityId and EntityCategoryId<>@EntityCategoryId")
                            .Params(new { navItem.EntityId, EntityCategoryId = navItem.Id })
                            .ExecuteAsync();
                    }

                    // After commit the index is not written directly; only ReIndexEntity jobs are
                    // queued.
                    transaction.Commit();
                    navItem = await FetchSiteNavItemDataAsync(navItem, centre);
                    OeCore.Instance.QueueJob<OSiteNavigationItem>(JobQueueType.ReIndexEntity, navItem.Id);
                    OeCore.Instance.QueueJob<OSite>(JobQueueType.ReIndexEntity, navItem.SiteId);

                    // skipCache makes this a SQL read, and the read itself does no indexing.
                    return await GetNavigationItemAsync(navItem.Id, skipCache: true);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// On the index side, a result is accepted only when exactly one active home page document
    /// exists for the site. Zero or several hits fall back to SQL, where the site id is matched
    /// against EntityId.
    /// </summary>
    public static async Task<OSiteNavigationItem> GetHomePageNavigationItemAsync(long siteId, bool skipCache = false)
    {
        if (!skipCache)
        {
            var esResult = await OeCore.Instance.Elastic.SearchAsync<OSiteNavigationItem>(q =>
                q.Index(PlatformIndex.FindDefaultSearchIndexName(typeof(OSiteNavigationItem))).Query(sq =>
                    sq.Term(s => s.SiteId, siteId) && sq.Term(s => s.IsSiteHomePage, true) &&
                    sq.Term(s => s.Status, (int)EntityStatus.Active)));
            if (esResult?.IsValid == true && esResult.Documents?.Count == 1)
            {
                return esResult.Documents.FirstOrDefault();
            }
        }
        
        OSiteNavigationItem item = null;
        // A non-positive siteId returns null unless the index already answered.
        if (siteId > 0)
        {
            using var db = new DbCentre();
            item = await db.OSiteNavigationItems.Query("EntityId = @EntityId and Status=10 and IsSiteHomePage=1")
                .Params(new { entityId = siteId })
                .FetchAsync<OSiteNavigationItem>();
            if (item?.Id > 0)
            {
                item = await FetchSiteNavItemDataAsync(item, db);
            }
        }


        // Reindex jobs are queued only on the cache path. Callers passing skipCache, such as
        // ChangeNavigationItemStatus, trigger none.
        if (!skipCache && item?.Id > 0)
        {
            OeCore.Instance.QueueJob<OSiteNavigationItem>(JobQueueType.ReIndexEntity, item.Id);
            OeCore.Instance.QueueJob<OSite>(JobQueueType.ReIndexEntity, item.SiteId);
        }

        return item;
    }

    /// <summary>
    /// Returns true whenever the status update touched a row, even if the item cannot be reloaded
    /// afterwards. It returns false for a non-positive id or when no row matched.
    /// </summary>
    public static async Task<bool> ChangeNavigationItemStatus(long itemId, EntityStatus newStatus)
    {
        if (itemId > 0)
        {
            using var centre = new DbCentre();
            using var transaction = await centre.GetDbTransactionAsync();
            // The dictionary pairs the Status column with the @EntityStatus parameter supplied in
            // the anonymous object.
            var q = centre.EntityCategories.Update(new Dictionary<string, string>
                    {
                        {nameof(EntityCategory.Status), "EntityStatus"}
                    }, " Id=@ItemId", new { itemId, EntityStatus = newStatus });
            if (await q.ExecuteAsync() > 0)
            {
                // The commit happens before the reload. The parent's child flag is recomputed
                // afterwards, outside the transaction.
                transaction.Commit();
                var nav = await centre.OSiteNavigationItems
                    .Query("Id=@ItemId")
                    .Params(new { itemId })
                    .FetchAsync<OSiteNavigationItem>();
                if (nav?.Id > 0)
                {
                    if (nav.ParentId > 0)
                    {
                        await EntityCategoryCommand.UpdateHasChildAsync(centre, nav.ParentId);
                    }

                    if (nav.IsSiteHomePage)
                    {
                        await GetHomePageNavigationItemAsync(nav.EntityId, true);
                    }
                    
                    nav = await FetchSiteNavItemDataAsync(nav, centre);
                    OeCore.Instance.QueueJob<OSiteNavigationItem>(JobQueueType.ReIndexEntity, itemId);
                    OeCore.Instance.QueueJob<OSite>(JobQueueType.ReIndexEntity, nav.SiteId);

                    return true;
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// With languageId &gt; 0, the lookup returns the translation of itemId rather than itemId
    /// itself. For example, itemId 12 with languageId 3 finds the row whose OriginalCategoryId is
    /// 12 and languageId is 3. The index is skipped in that case because it is read by id only.
    /// </summary>
    public static async Task<OSiteNavigationItem> GetNavigationItemAsync(long itemId, long languageId = 0,
        bool skipCache = false)
    {
        if (itemId > 0)
        {
            if (!skipCache && languageId <= 0)
            {
                var esResult = await PlatformIndex.GetFromIndexAsync<OSiteNavigationItem>(itemId);
                // A missing document, or one with Id 0, counts as a miss and falls back to SQL.
                if (esResult?.Id > 0)
                {
                    return esResult;
                }
            }

            using var db = new DbCentre();
            var whereClause = "Id = @itemId";
            if (languageId > 0)
            {
                whereClause = "OriginalCategoryId = @itemId and languageId = @languageId";
            }

            var result = await db.OSiteNavigationItems
                .Query(whereClause)
                .Params(new { itemId, languageId })
                .FetchAsync<OSiteNavigationItem>();
            // A null result passes through unchanged, because every step in
            // FetchSiteNavItemDataAsync checks for null.
            result = await FetchSiteNavItemDataAsync(result, db);

            // A row loaded on the cache path is written back: queued in production, indexed
            // directly otherwise.
            if (!skipCache && result?.Id > 0)
            {
                if (OeCore.Instance.IsInProduction)
                {
                    OeCore.Instance.QueueJob<OSiteNavigationItem>(JobQueueType.ReIndexEntity, result.Id);
                }
                else
                {
                    await PlatformIndex.IndexItAsync(result);
                }
            }

            return result;
        }

        return null;
    }

    /// <summary>
    /// Rewrites only PromotionIdsInString on one association row. The result says whether a row
    /// changed, but the commit and the reindex happen either way once the item can be loaded.
    /// </summary>
    public static async Task<bool> UpdatePromotionIdsInStringAsync(OSiteNavigationItemAssociation model)
    {
        if (model.EntityId > 0 && model.EntityCategoryId > 0)
        {
            using var db = new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            var updated = await db.EntityCategorySiteNavigationItemAssociation
                .FullQuery(
                    "Update EntityCategories_SiteNavigation Set PromotionIdsInString=@promotionIdsInString where EntityId=@entityId and EntityCategoryId=@entityCategoryId")
                .Params(new {model.EntityId, model.EntityCategoryId, model.PromotionIdsInString})
                .ExecuteAsync();
            
            trans.Commit();
            // skipCache reads the row from SQL; this method then does the indexing itself.
            var siteNav = await GetNavigationItemAsync(model.EntityCategoryId, skipCache: true);
            if (siteNav?.Id > 0)
            {
                if (OeCore.Instance.IsInProduction)
                {
                    OeCore.Instance.QueueJob<OSiteNavigationItem>(JobQueueType.ReIndexEntity, siteNav.Id);
                    OeCore.Instance.QueueJob<OSite>(JobQueueType.ReIndexEntity, siteNav.SiteId);
                }
                else
                {
                    await PlatformIndex.IndexItAsync(siteNav);
                }
            }

            return updated > 0;
        }
        
        return false;
    }

    /// <summary>
    /// Builds the same filters as BuildSearchQuery but can extend a query object passed in. It does
    /// not apply the container or the sorts to EsSearchDescriptor and sets no OrderBy. It contains
    /// no await, so it completes synchronously.
    /// </summary>
    private static async Task<TorroZoEntitySearchDbQuery<OSiteNavigationItem>> BuildSearchQueryAsync(
        OSiteNavigationItemSearchQuery filters, TorroZoEntitySearchDbQuery<OSiteNavigationItem> searchDbQueryObj = null)
    {
        // A passed-in object keeps its ParamInput, descriptor, container and sort list. The new
        // filters are ANDed onto its existing container.
        if (searchDbQueryObj == null)
        {
            searchDbQueryObj = new TorroZoEntitySearchDbQuery<OSiteNavigationItem>
            {
                Query = string.Empty,
                EsQueryDescriptor = new QueryContainerDescriptor<OSiteNavigationItem>(),
                EsQueryContainer = new QueryContainer(),
                EsQuerySorts = new List<ISort>(),
                ParamInput = new Dictionary<string, object>
                {
                    { nameof(filters.Status), filters.Status },
                    { nameof(filters.SiteId), filters.SiteId },
                    { nameof(filters.Id), filters.Id },
                    { nameof(filters.MenuId), filters.MenuId },
                    { nameof(filters.ParentId), filters.ParentId },
                    { nameof(filters.LanguageId), filters.LanguageId },
                    { nameof(filters.NameKeywords), filters.NameKeywords }
                }
            };
        }

        // The search descriptor is always replaced, so paging or an index set on a passed-in
        // object is lost.
        searchDbQueryObj.EsSearchDescriptor =
            new SearchDescriptor<OSiteNavigationItem>().Index(PlatformIndex.FindDefaultSearchIndexName(typeof(OSiteNavigationItem)));

        if (filters.PageIndex >= 0 && filters.PageSize > 0)
        {
            searchDbQueryObj.EsSearchDescriptor = searchDbQueryObj.EsSearchDescriptor
                .Size(filters.PageSize)
                .From(filters.PageIndex * filters.PageSize);
        }
        else
        {
            searchDbQueryObj.EsSearchDescriptor = searchDbQueryObj.EsSearchDescriptor
                .Size(10000);
        }

        if (filters.SiteId > 0)
        {
            // Query is assigned here, not appended, so any SQL text already on a passed-in object
            // is discarded.
            searchDbQueryObj.Query = " SiteId = @SiteId";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor
                .Term(q => q.SiteId, filters.SiteId);
        }
        else
        {
            searchDbQueryObj.Query = " 1 = 1";
        }

        if (filters.Id > 0)
        {
            searchDbQueryObj.Query += " and Id = @Id";
            var filterQueryId = searchDbQueryObj.EsQueryDescriptor.Term(q => q.Id, filters.Id);
            filterQueryId = filterQueryId || searchDbQueryObj.EsQueryDescriptor.Term(
                               "languageAssociations.entityCategoryId", filters.Id);

            searchDbQueryObj.EsQueryContainer &= filterQueryId;
        }

        if (filters.MenuId > 0)
        {
            searchDbQueryObj.Query += " and SiteMenuId = @MenuId";
            searchDbQueryObj.EsQueryContainer &=
                searchDbQueryObj.EsQueryDescriptor.Term(q => q.SiteMenuId, filters.MenuId);
        }

        if (filters.LanguageId > 0)
        {
            searchDbQueryObj.Query += " and languageId = @LanguageId";
            searchDbQueryObj.EsQueryContainer &=
                searchDbQueryObj.EsQueryDescriptor.Term(q => q.LanguageId, filters.LanguageId);
        }

        if (filters.ParentId.HasValue)
        {
            searchDbQueryObj.Query +=
                " and        (        isnull(parentId,0) = @ParentId        or        parentId in         (select entityCategoryId from EntityCategories_Language where @parentId in (entityCategoryId, originalEntityCategoryId)))";
            var filterQueryParentId = searchDbQueryObj.EsQueryDescriptor.Term(q => q.ParentId, filters.ParentId);
            filterQueryParentId = filterQueryParentId || searchDbQueryObj.EsQueryDescriptor.Term(
                                      "parentLanguageAssociations.entityCategoryId", filters.ParentId);

            var filterQueryParentOriginalCat = filterQueryParentId;
            filterQueryParentOriginalCat = filterQueryParentOriginalCat || searchDbQueryObj.EsQueryDescriptor.Term(
                "parentLanguageAssociations.originalEntityCategoryId", filters.ParentId);

            searchDbQueryObj.EsQueryContainer &= filterQueryParentOriginalCat;
        }

        if (filters.Status.HasValue)
        {
            searchDbQueryObj.Query += " and status = @Status ";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.Term(c => c.Status,
                (int)filters.Status);
        }
        else
        {
            searchDbQueryObj.Query += " and status != " + (int)EntityStatus.Deleted;
            searchDbQueryObj.EsQueryContainer &=
                searchDbQueryObj.EsQueryDescriptor.Bool(c =>
                    c.MustNot(q => q.Term(p => p.Status, (int)EntityStatus.Deleted)));
        }

        if (filters.NameKeywords.IsNotNullOrEmpty())
        {
            searchDbQueryObj.Query += " and (name like '%' + @NameKeywords + '%') ";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor
                .MatchPhrase(q => q.Field(p => p.Name).Query(filters.NameKeywords));
        }

        // The sort is appended on every call, so reusing the same object adds sortOrder again.
        searchDbQueryObj.EsQuerySorts.Add(new FieldSort
        {
            Field = "sortOrder",
            Order = SortOrder.Ascending
        });

        return searchDbQueryObj;
    }
    
    /// <summary>
    /// Fills related data on navItem using the caller's DbCentre and returns the same instance, or
    /// null for null. It runs up to eight queries, each guarded by its own condition.
    /// </summary>
    private static async Task<OSiteNavigationItem> FetchSiteNavItemDataAsync(OSiteNavigationItem navItem,
        DbCentre db)
    {
        if (navItem?.Id > 0 )
        {
            // Loads every language link in which this item is either the translation or the
            // original, so both directions are covered.
            navItem.LanguageAssociations = await db.EntityCategoryLanguageAssociations
                .Query(" @Id in (entityCategoryId, originalEntityCategoryId)")
                .Params(new { navItem.Id })
                .FetchAsync<EntityCategoryLanguageAssociation, EntityCategoryLanguageAssociationCollection>();
        }

        if ((navItem?.ParentId ?? 0) > 0)
        {
            // Loads the same kind of links for the parent, which the index-side ParentId filter
            // searches through parentLanguageAssociations.
            navItem.ParentLanguageAssociations = await db.EntityCategoryLanguageAssociations
                .Query("@parentId in (entityCategoryId, originalEntityCategoryId)")
                .Params(new { navItem.Id, parentId = navItem.ParentId })
                .FetchAsync<EntityCategoryLanguageAssociation, EntityCategoryLanguageAssociationCollection>();
        }

        if (navItem?.SiteContentType is OSiteContentType.SiteProductCategory or OSiteContentType.PromotionProductCategory)
        {
            // Counts link rows, not distinct products, for this category and any view row whose
            // parentId is this item. Only products with the given status in the Products table are
            // counted.
            navItem.ProductCount = await db.Products.FullQuery(@"select count(sp.EntityId) from dbo.EntityCategories_SiteProduct sp where sp.entityCategoryId in 
  (select vfc.id from dbo.vw_FlattenedEntityCategoryHierarchy vfc 
      where vfc.Id = @Id 
      or vfc.parentId = @Id
  )
and sp.EntityId in 
  (select p.id from Products p where p.status = 10)").Params(new { navItem.Id }).ExecuteScalarAsync<int>();
        }

        if (navItem?.FeaturePictureId > 0)
        {
            navItem.FeaturePicture = await db.FileItems
                .Query("Id = @featurePictureId")
                .Params(new { featurePictureId = navItem.FeaturePictureId })
                .FetchAsync<FileItem>();
        }

        if (navItem?.SiteContentId > 0)
        {
            // Route queries order by IsPrimary desc, then Id asc, so the primary route comes first
            // and otherwise the one with the lowest Id.
            navItem.SiteContentPermalink = await db.OSiteRoutes.Query(" SiteId = @SiteId and SiteContentId = @SiteContentId",
                    "IsPrimary desc, Id asc")
                .Params(new { siteId = navItem.SiteId, siteContentId = navItem.SiteContentId })
                .FetchAsync<OSiteRoute>();
        }

        if (navItem?.SitePostCategoryId > 0)
        {
            navItem.SitePostCategoryPermalink = await db.OSiteRoutes.Query(
                    "SiteId = @SiteId and entityCategoryId = @SitePostCategoryId",
                    "IsPrimary desc, Id asc")
                .Params(new { siteId = navItem.SiteId, sitePostCategoryId = navItem.SitePostCategoryId })
                .FetchAsync<OSiteRoute>();
        }

        if (navItem?.SiteContentType is OSiteContentType.SiteProductCategory or OSiteContentType.PromotionProductCategory)
        {
            // productId is null restricts the match to the category's own route rather than the
            // routes of products in it. The route is stored in the property that matches the
            // content type.
            var siteProductCategoryPermalink = await db.OSiteRoutes.Query(
                    "SiteId = @SiteId and entityCategoryId = @Id and productId is null",
                    "IsPrimary desc, Id asc")
                .Params(new { siteId = navItem.SiteId, id = navItem.Id })
                .FetchAsync<OSiteRoute>();
            if (navItem.SiteContentType is OSiteContentType.SiteProductCategory)
            {
                navItem.SiteProductCategoryPermalink = siteProductCategoryPermalink;
            }
            else
            {
                navItem.PromotionProductCategoryPermalink = siteProductCategoryPermalink;
            }
        }
        
        if (navItem?.SiteProductId > 0)
        {
            navItem.SiteProductPermalink = await db.OSiteRoutes.Query(
                    "SiteId = @SiteId and productId = @SiteProductId",
                    "IsPrimary desc, Id asc")
                .Params(new { siteId = navItem.SiteId, siteProductId = navItem.SiteProductId })
                .FetchAsync<OSiteRoute>();
        }


        // The caller receives the same object it passed in, now holding the loaded data.
        return navItem;
    }
}
