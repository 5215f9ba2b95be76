/*
 * Manages URL routes that map a site's permalink to a product, page, post, category or online
 * service, keeping the database, the platform index and queued reload jobs in step. Routes are
 * cached in the index under their id and under a key built from site, permalink and optional
 * domain, plus a domain-less key when a domain is set. GetRouteAsync and GetPermalinkRouteAsync
 * write those keys, and DeleteRouteAsync removes them. Routes for the same content carry an
 * IsPrimary flag. When the given route is primary, GenerateRouteAsync, UpdatePermalinkRouteAsync
 * and CreatePermalinkRouteAsync clear it on the other routes. The latter two also make a route
 * primary when no other primary exists. After each committed change, CheckAndQueueCacheJobs queues
 * web model reloads for the linked product or site content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Sites;
using static TorroZo.Restme.Dapper.QueryExtensions;

namespace TorroZo.Data.Sites;

public class OSiteRouteCommand
{
    /// <summary>
    /// Needs a positive SiteId and at least one positive content id, otherwise returns null. The
    /// content type picks which column identifies the existing route, and an unknown type is logged
    /// and thrown as TorroZoException. Returns the stored route on success, the existing route when
    /// nothing needs changing, and null when a write fails.
    /// </summary>
    public static async Task<OSiteRoute> GenerateRouteAsync(OSiteRoute route, bool overwriteIfExists = false)
    {
        if (route?.SiteId > 0 && (route?.ProductId > 0 || route?.FileItemId > 0 || route?.SiteContentId > 0 || route?.EntityCategoryId > 0))
        {
            OSiteRoute existingRoute = null;
            using (var db = new DbCentre())
            {
                using (var dbTransaction = await db.GetDbTransactionAsync())
                {
                    // The base condition is extended per content type, and @ContentId is bound to
                    // the id column that type uses.
                    var query = " SiteId=@SiteId and SiteContentType = @SiteContentType ";
                    Dictionary<string, object> paramValues;
                    switch (route.SiteContentType)
                    {
                        // Products and online services are matched by ProductId, and pages and
                        // posts by SiteContentId. These are narrowed by category only when
                        // EntityCategoryId is positive.
                        case OSiteContentType.Product:
                            query += " and ProductId = @ContentId";
                            if (route.EntityCategoryId > 0)
                            {
                                query += " and entityCategoryId = @entityCategoryId";
                            }

                            paramValues = new Dictionary<string, object>()
                            {
                                { "SiteId", route.SiteId },
                                {"SiteContentType", route.SiteContentType},
                                {"ContentId", route.ProductId},
                                {"EntityCategoryId", route.EntityCategoryId},
                            };
                            break;
                        case OSiteContentType.Page:
                        case OSiteContentType.Post:
                            query += " and SiteContentId = @ContentId";
                            if (route.EntityCategoryId > 0L)
                            {
                                query += " and entityCategoryId = @entityCategoryId";
                            }

                            paramValues = new Dictionary<string, object>()
                            {
                                { "SiteId", route.SiteId },
                                {"SiteContentType", route.SiteContentType},
                                {"ContentId", route.SiteContentId},
                                {"EntityCategoryId", route.EntityCategoryId},
                            };
                            break;

                        // Both category types are matched by EntityCategoryId alone, so no
                        // separate category parameter is bound.
                        case OSiteContentType.ProductCategory:

                        case OSiteContentType.EntityCategory:
                            query += " and EntityCategoryId = @ContentId";
                            paramValues = new Dictionary<string, object>()
                            {
                                { "SiteId", route.SiteId },
                                {"SiteContentType", route.SiteContentType},
                                {"ContentId", route.EntityCategoryId},
                            };
                            break;

                        case OSiteContentType.OnlineService:
                            query += " and ProductId = @ContentId";
                            if (route.EntityCategoryId > 0)
                            {
                                query += " and entityCategoryId = @entityCategoryId";
                            }

                            paramValues = new Dictionary<string, object>()
                            {
                                { "SiteId", route.SiteId },
                                {"SiteContentType", route.SiteContentType},
                                {"ContentId", route.ProductId},
                                {"EntityCategoryId", route.EntityCategoryId},
                            };
                            break;

                        default:
                            OeCore.LogError("Unable to identify content type for valid domain route");
                            throw new TorroZoException("Unable to identify content type for valid domain route");
                    }

                    // Check if url route is preoccupied by someone else
                    var preoccupiedRoute = await db.OSiteRoutes
                        .Query(" SiteId = @SiteId and UrlExpression=@UrlExpression")
                        .Params(new { route.UrlExpression, route.SiteId })
                        .FetchAsync();

                    // Among the matches, a primary route is preferred as the existing route;
                    // otherwise the first match is used.
                    var routes = await db.OSiteRoutes.Query(query)
                        .Params(paramValues)
                        .FetchAsync<OSiteRoute, OSiteRouteCollection>();

                    existingRoute = routes?.FirstOrDefault(item => item.IsPrimary) ??
                                    routes?.FirstOrDefault();

                    // If a different route already holds this URL on the site, an id is appended
                    // to make the URL distinct. The id is the first positive of SiteContentId,
                    // ProductId, FileItemId and EntityCategoryId. For example, "shoes" for product
                    // 42 becomes "shoes42". When the holder is the existing route itself, the URL
                    // is left as it is.
                    if (preoccupiedRoute?.Id > 0)
                    {
                        if (preoccupiedRoute?.Id != existingRoute?.Id)
                        {
                            route.UrlExpression += (route.SiteContentId > 0
                                ? route.SiteContentId
                                : route.ProductId > 0
                                    ? route.ProductId
                                    : route.FileItemId > 0
                                        ? route.FileItemId
                                        : route.EntityCategoryId > 0
                                            ? route.EntityCategoryId
                                            : 0);
                        }
                    }

                    if (existingRoute?.Id > 0)
                    {
                        bool proceed = true;
                        var updatedRoutes = new List<OSiteRoute>();
                        bool primaryChanged = false;
                        // When the incoming route is primary, every other primary match is demoted
                        // and the existing route is marked primary. primaryChanged records whether
                        // that actually flipped it.
                        if (route.IsPrimary)
                        {
                            var currentPrimaryRoute = routes?.Where(item =>
                                item.IsPrimary && item.Id != existingRoute.Id);

                            if (currentPrimaryRoute != null && currentPrimaryRoute.Count() > 0)
                            {
                                foreach (var primaryRoute in currentPrimaryRoute)
                                {
                                    primaryRoute.IsPrimary = false;
                                    updatedRoutes.Add(primaryRoute);
                                }
                            }

                            if (!existingRoute.IsPrimary)
                            {
                                existingRoute.IsPrimary = true;
                                primaryChanged = true;
                            }
                        }

                        // Writes happen only on overwrite, a primary flip or demotions. The
                        // incoming route takes the existing route's id, and it replaces the stored
                        // row only on overwrite or a primary flip, so demotions alone leave it
                        // unchanged. Once one update touches no row, the remaining updates are
                        // skipped, nothing is committed and the method returns null.
                        if (overwriteIfExists || primaryChanged || updatedRoutes?.Count > 0)
                        {
                            proceed = true;
                            route.Id = existingRoute.Id;
                            if (overwriteIfExists || primaryChanged)
                            {
                                proceed = (await db.OSiteRoutes.Update(route, "Id = @Id")
                                    .ExecuteAsync() > 0);
                            }

                            if (updatedRoutes?.Count > 0)
                            {
                                foreach (var updatedRoute in updatedRoutes)
                                {
                                    proceed = proceed && (await db.OSiteRoutes.Update(updatedRoute, "Id = @Id")
                                        .ExecuteAsync() > 0);
                                }
                            }

                            if (proceed)
                            {
                                dbTransaction.Commit();
                                CheckAndQueueCacheJobs(route);
                                // Re-reads with the cache skipped, so the committed row is written
                                // to the index under its id and permalink keys.
                                return await GetRouteAsync(route.Id, true);
                            }
                        }
                        else
                        {
                            // Nothing needs writing, so the existing route is returned as stored
                            // without Commit, though its reload jobs are still queued.
                            if (existingRoute?.Id > 0)
                            {
                                CheckAndQueueCacheJobs(existingRoute);
                            }

                            return existingRoute;
                        }
                    }
                    else
                    {
                        // No route exists yet for this content, so the route is inserted as given,
                        // including any URL suffix added above.
                        var routeId = await db.OSiteRoutes.Insert(route)
                            .ExecuteInsertAsync();
                        if (routeId > 0)
                        {
                            dbTransaction.Commit();
                            CheckAndQueueCacheJobs(route);
                            return await GetRouteAsync(routeId, true);
                        }
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Deletes only a route that exists. Returns false for a non-positive id, a missing row or a
    /// delete that touches no row.
    /// </summary>
    public static async Task<bool> DeleteRouteAsync(long routeId)
    {
        if (routeId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    var route = await db.OSiteRoutes.Query("Id = @routeId")
                        .Params(new { routeId })
                        .FetchAsync();
                    var success = route?.Id == routeId;
                    if (success)
                    {
                        success = (await db.OSiteRoutes.FullQuery("delete from OSiteRoutes where id=@routeId")
                            .Params(new { routeId })
                            .ExecuteAsync() > 0);
                    }

                    if (success)
                    {
                        trans.Commit();
                        // Removes the id entry, then the permalink key with domain and, when a
                        // domain is set, the domain-less key. These are the same keys
                        // GetRouteAsync writes.
                        await PlatformIndex.IndexDeleteAsync(route);
                        if (route.SiteId > 0)
                        {
                            await PlatformIndex.IndexDeleteAsync(route,
                                OSiteRoute.GetRouteBySitePermalinkIndexId(route.SiteId, route.UrlExpression,
                                    route.DomainExpression));
                            if (route.DomainExpression.IsNotNullOrEmpty())
                            {
                                await PlatformIndex.IndexDeleteAsync(route,
                                    OSiteRoute.GetRouteBySitePermalinkIndexId(route.SiteId, route.UrlExpression, null));
                            }
                        }


                        CheckAndQueueCacheJobs(route);
                        return true;
                    }
                }
            }
        }


        return false;
    }

    /// <summary>
    /// Routes without a positive Id are ignored. A single route may queue both a product reload and
    /// a site content reload.
    /// </summary>
    private static void CheckAndQueueCacheJobs(OSiteRoute route)
    {
        if (route == null || route.Id <= 0)
        {
            return;
        }

        if (route.ProductId > 0)
        {
            OeCore.Instance.QueueJob<Common.Products.Product>(Common.Workflows.JobQueueType.WebModelReload,
                route.ProductId);
        }

        if (route.SiteContentId > 0)
        {
            OeCore.Instance.QueueJob<OSiteContent>(Common.Workflows.JobQueueType.WebModelReload, route.SiteContentId);
        }
    }

    /// <summary>
    /// Tries the index first: the key with domain, then the domain-less key when a domain was given
    /// and missed. The index is consulted even for a non-positive site id or an empty permalink;
    /// those then skip the database and return null on a miss.
    /// </summary>
    public static async Task<OSiteRoute> GetPermalinkRouteAsync(long siteId, string permalink,
        string? domain = null, bool skipCache = false)
    {
        OSiteRoute? route = null;

        if (!skipCache)
        {
            route = await PlatformIndex.GetFromIndexAsync<OSiteRoute>(
                OSiteRoute.GetRouteBySitePermalinkIndexId(siteId, permalink, domain));
            if (route == null && domain.IsNotNullOrEmpty())
            {
                route ??= await PlatformIndex.GetFromIndexAsync<OSiteRoute>(
                    OSiteRoute.GetRouteBySitePermalinkIndexId(siteId, permalink));
            }

            if (route != null)
            {
                return route;
            }
        }

        if (siteId > 0 && permalink.IsNotNullOrEmpty())
        {
            permalink = permalink.Trim().ToLower();
            using var db = new DbCentre();
            // The URL comparison is case-insensitive. ISNULL lets a route without a domain match
            // any requested domain, while a route with a domain matches only that domain. With no
            // domain requested, only routes whose DomainExpression is null or empty match. For
            // example, requested domain "a" matches DomainExpression "a" or null, but not "b".
            route = await db.OSiteRoutes.Query(
                    "SiteId=@SiteId and LOWER(UrlExpression)=@Permalink and ISNULL(DomainExpression,ISNULL(@Domain,''))=ISNULL(@Domain,'')")
                .Params(new { siteId, permalink, domain })
                .FetchAsync();
            if (route?.Id > 0)
            {
                // Status is set to Active before indexing. The route is then stored under the
                // domain key, under the domain-less key when a domain was given, and under its own
                // id, using the trimmed, lower-cased permalink.
                route.Status = EntityStatus.Active;
                await PlatformIndex.IndexItAsync(route,
                    OSiteRoute.GetRouteBySitePermalinkIndexId(siteId, permalink, domain));
                if (domain.IsNotNullOrEmpty())
                {
                    await PlatformIndex.IndexItAsync(route,
                        OSiteRoute.GetRouteBySitePermalinkIndexId(siteId, permalink));
                }

                await PlatformIndex.IndexItAsync(route);
            }
        }


        return route;
    }

    /// <summary>
    /// Reads the index first unless skipCache is set. On a database hit the route is written to the
    /// index under its id and its permalink keys, so a skipCache call also refreshes the cache. A
    /// non-positive id returns null.
    /// </summary>
    public static async Task<OSiteRoute> GetRouteAsync(long routeId, bool skipCache = false)
    {
        OSiteRoute route = null;
        if (routeId <= 0)
        {
            return route;
        }

        if (!skipCache)
        {
            route ??= await PlatformIndex.GetFromIndexAsync<OSiteRoute>(routeId);
            if (route?.Id > 0)
            {
                return route;
            }
        }

        using var db = new DbCentre();
        {
            route = await db.OSiteRoutes.Query("Id = @RouteId")
                .Params(new { routeId })
                .FetchAsync();
            if (route?.Id > 0)
            {
                await PlatformIndex.IndexItAsync(route);
                await PlatformIndex.IndexItAsync(route,
                    OSiteRoute.GetRouteBySitePermalinkIndexId(route.SiteId, route.UrlExpression,
                        route.DomainExpression));
                if (route.DomainExpression.IsNotNullOrEmpty())
                {
                    await PlatformIndex.IndexItAsync(route,
                        OSiteRoute.GetRouteBySitePermalinkIndexId(route.SiteId, route.UrlExpression));
                }
            }

            return route;
        }
    }

    /// <summary>
    /// The " 1=1" base lets each filter be appended with " and". Zero or null filters are left out,
    /// so passing no filters lists every route. Results are paged with the newest id first.
    /// </summary>
    public static async Task<OSiteRouteCollection> GetPermalinkRoutesAsync(int pageIndex, int pageSize,
        long siteId = 0, OSiteContentType? siteContentType = null, long siteContentId = 0,
        long entityCategoryId = 0, long productId = 0)
    {
        using (var db = new DbCentre())
        {
            var query = " 1=1";
            if (siteId > 0)
            {
                query += "  and siteId = @siteId";
            }

            if (siteContentType != null)
            {
                query += " and SiteContentType=@siteContentType";
            }

            if (siteContentId > 0)
            {
                query += " and siteContentId = @siteContentId";
            }

            if (entityCategoryId > 0)
            {
                query += "  and entityCategoryId = @entityCategoryId";
            }

            if (productId > 0)
            {
                query += " and productId = @productId";
            }

            return await db.OSiteRoutes.Query(query)
                .Paginated(pageIndex, pageSize, "Id desc")
                .Params(new
                {
                    siteId,
                    siteContentType,
                    siteContentId,
                    entityCategoryId,
                    productId
                })
                .FetchAsync<OSiteRoute, OSiteRouteCollection>();
        }
    }

    /// <summary>
    /// Throws if another route on the same site already uses this UrlExpression. A route with a
    /// positive Id excludes itself, so it can be saved on update without changing its URL.
    /// </summary>
    static async Task CheckPermalinkRoute(OSiteRoute route)
    {
        #region check duplicate

        using (var db = new DbCentre())
        {
            var query = " UrlExpression=@UrlExpression and siteId=@SiteId";
            if (route.Id > 0)
            {
                query += " and Id<>@Id";
            }

            if (await db.OSiteRoutes.Query(query).
                    Params(route).FetchAsync() != null)
            {
                throw new TorroZoException("Url has exist. please input an other one.");
            }
        }

        #endregion
    }

    /// <summary>
    /// Finds the other primary routes for the same site and the same product, category, site
    /// content and file item ids, treating null columns as 0. When the given route is primary, they
    /// are demoted in one UPDATE over their numeric ids and the returned objects are changed to
    /// match. Otherwise they are returned unchanged. Runs on the caller's DbCentre, inside the
    /// transaction the caller opened.
    /// </summary>
    private static async Task<OSiteRouteCollection?> CancelOthersPrimary(OSiteRoute route, DbCentre db)
    {
        var query = " isPrimary=1 and siteId=@SiteId and ISNULL(ProductId,0)=@ProductId and ISNULL(EntityCategoryId,0)=@EntityCategoryId and ISNULL(SiteContentId,0)=@SiteContentId and ISNULL(FileItemId,0)=@FileItemId";
        if (route.Id > 0)
        {
            query += " and Id<>@Id";
        }

        var others = await db.OSiteRoutes.Query(query).
            Params(route).FetchAsync<OSiteRoute, OSiteRouteCollection>();

        if (route.IsPrimary)
        {
            // cancel other old primary.
            if (others?.Count > 0)
            {
                var ids = string.Join(',', others.Select(p => p.Id).ToArray());
                query = "update OSiteRoutes set isPrimary=0 where id in (" + ids + ")";
                await db.OSiteRoutes.FullQuery(query).ExecuteAsync();
                others.ForEach(o => o.IsPrimary = false);
            }
        }

        return others;
    }

    /// <summary>
    /// update.
    /// </summary>
    public static async Task<OSiteRoute> UpdatePermalinkRouteAsync(OSiteRoute route)
    {
        // The duplicate check runs on its own connection, before the transaction opens.
        await CheckPermalinkRoute(route);
        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        {
            var others = await CancelOthersPrimary(route, db);
            // With no other primary route for this content, the route becomes primary, so that
            // content still has a primary route.
            if (!(others?.Count > 0))
            {
                route.IsPrimary = true;
            }

            await db.OSiteRoutes.Update(route, "Id=@Id")
                .ExecuteInsertAsync();
            trans.Commit();
            // Other routes are re-indexed only when this route is primary, the only case in which
            // CancelOthersPrimary changed them.
            if (route.IsPrimary)
            {
                if (others?.Count > 0)
                {
                    foreach (var o in others) await PlatformIndex.IndexItAsync(o);
                }
            }

            // Only the default index entry is written here. GetRouteAsync and
            // GetPermalinkRouteAsync are the methods that write the permalink keys.
            await PlatformIndex.IndexItAsync(route);
            CheckAndQueueCacheJobs(route);
            return route;
        }
    }

    /// <summary>
    /// create.
    /// </summary>
    public static async Task<OSiteRoute> CreatePermalinkRouteAsync(OSiteRoute route)
    {
        await CheckPermalinkRoute(route);
        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        {
            var others = await CancelOthersPrimary(route, db);
            // Same primary rule as in UpdatePermalinkRouteAsync.
            if (!(others?.Count > 0))
            {
                route.IsPrimary = true;
            }

            // The generated id is stored on the route, so indexing and CheckAndQueueCacheJobs,
            // which ignores routes without a positive Id, act on the new row.
            route.Id = await db.OSiteRoutes.Insert(route)
                .ExecuteInsertAsync();
            trans.Commit();
            if (route.IsPrimary)
            {
                if (others?.Count > 0)
                {
                    foreach (var o in others) await PlatformIndex.IndexItAsync(o);
                }
            }

            await PlatformIndex.IndexItAsync(route);
            CheckAndQueueCacheJobs(route);
            return route;
        }
    }
}
