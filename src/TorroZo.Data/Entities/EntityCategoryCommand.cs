/*
 * Reads and writes hierarchical entity categories and their links to entities through DbCentre,
 * and asks a job queue to refresh remote caches after changes. The public create, update and
 * delete methods each open their own connection and transaction and commit only after the internal
 * helpers succeed. They then re-read the row with refreshEntityCache set, which queues cache
 * refresh jobs for navigation categories. The association methods compute which links to add or
 * remove and accept a caller's DbCentre so that several changes can share one connection. Every
 * change to parentId or status is followed by UpdateHasChildAsync, which keeps the hasChild flag
 * and the flat hierarchy in step.
 */
global using System.Linq;
global using System.Collections.Immutable;
global using TorroZo.Common.Entities;
global using TorroZo.Data.Customers.Entities;
global using TorroZo.Common.Products;
global using TorroZo.Common.Directory;
global using TorroZo.Common.Sites;
global using TorroZo.Common.Workflows;
using System.Data;
using TorroZo.Common.Inventory;
using TorroZo.Data.Sites;

namespace TorroZo.Data.Entities;

public class EntityCategoryCommand
{
    public static async Task<EntityCategoryCollection> GetEntityCategoriesAsync
    (
        EntityType entityType,
        long accountId,
        long entityId = 0,
        long? parentCategoryId = 0,
        int pageSize = 0,
        int pageIndex = 0,
        EntityType? ownerEntityType = null,
        string nameKeywords = "",
        EntityStatus? categoryStatus = null,
        DbCentre existingDb = null
    )
    {
        // A non-positive account yields an empty collection without touching the database.
        if (accountId <= 0)
        {
            return new EntityCategoryCollection();
        }

        // newDb is always created and disposed here, even when the caller supplies existingDb and
        // newDb goes unused.
        using var newDb = new DbCentre();
        var db = existingDb ?? newDb;
        var queryString = "accountId=@accountId";
        if (ownerEntityType.HasValue)
        {
            queryString += " and entityType = @ownerEntityType";
        }
        else
        {
            queryString += " and entityType=@entityType";
        }

        if (parentCategoryId.HasValue)
        {
            queryString += " and ISNULL(parentId,0)=@parentCategoryId";
        }

        if (categoryStatus.HasValue)
        {
            queryString += " and status=@categoryStatus";
        }

        // The keywords are bound as a parameter and only the wildcards are concatenated, so this
        // is a substring match on name.
        if (nameKeywords.IsNotNullOrEmpty())
        {
            queryString += " and name like '%'+@NameKeywords+'%'";
        }

        // Additional condition to check category against provided entityId from respective entity association table
        var entityCategoryTableName = entityType.GetEntityAssociationTableSuffix
            (EntityAssociationTableSearchType.EntityCategoryTable);
        // The entityId filter applies only when the entity type maps to an association table. For
        // other types, entityId is silently ignored.
        if (entityCategoryTableName.IsNotNullOrEmpty() && entityId > 0)
        {
            queryString +=
                $" and Id in (select ec_sub.EntityCategoryId from EntityCategories{entityCategoryTableName} ec_sub where ec_sub.EntityId=@EntityId )";
        }

        // categoryStatus is replaced by Unknown when it is null only so that the parameter object
        // always has a value. The SQL refers to it only when a status was supplied.
        return await db.EntityCategories.Query(queryString)
            .Params(new { accountId, entityId, entityType, ownerEntityType, parentCategoryId, categoryStatus = categoryStatus ?? EntityStatus.Unknown, nameKeywords })
            .Paginated(pageIndex, pageSize, "sortOrder asc").FetchAsync<EntityCategory, EntityCategoryCollection>();
    }

    /// <summary>
    /// Fetches categories by id with no account, status or ordering filter. A null or empty array
    /// returns an empty collection without a query. The ids are longs joined into the IN list, for
    /// example {4,9} becomes "id in (4,9)".
    /// </summary>
    public static async Task<EntityCategoryCollection> GetEntityCategoriesAsync
    (
        long[] categoryIds,
        DbCentre existingDb = null
    )
    {
        if (categoryIds?.Length > 0)
        {
            using var db = new DbCentre();
            return await (existingDb ?? db).EntityCategories.Query($"id in ({string.Join(',', categoryIds)})")
                .FetchAsync<EntityCategory, EntityCategoryCollection>();
        }

        return new EntityCategoryCollection();
    }

    /// <summary>
    /// Accepts only a new category: it must be non-null, have Id 0 and have a type other than
    /// Default. Otherwise it returns null. The status is forced to Active before insertion.
    /// </summary>
    public static async Task<EntityCategory> CreateEntityCategoryAsync(EntityCategory entityCategory)
    {
        if ((null == entityCategory || entityCategory.Id != 0)
            || entityCategory.EntityType == EntityType.Default)
        {
            return null;
        }

        entityCategory.Status = EntityStatus.Active;
        using var db       = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        // If CreateNewCategoryInDbAsync throws, including when an associated type has no EntityId,
        // the error is logged, the transaction is rolled back and null is returned. If it returns
        // 0, nothing is committed and the transaction is discarded on dispose.
        try
        {
            var id = await CreateNewCategoryInDbAsync(entityCategory, db);
            if (id > 0)
            {
                transaction.Commit();
                // The committed row is re-read on the same connection with cache refresh enabled,
                // so the caller receives the stored values and navigation caches are queued for
                // refresh.
                return await GetEntityCategoryAsync(id, db,true);
            }
        }
        catch (Exception e)
        {
            OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e, e.Message);
            transaction.Rollback();
        }

        return null;
    }

    /// <summary>
    /// Loads one category by id and returns null when it is not found. Only the id 0 is rejected up
    /// front. When refreshEntityCache is set and the category is a navigation type, remote cache
    /// refresh jobs are queued as a side effect.
    /// </summary>
    public static async Task<EntityCategory> GetEntityCategoryAsync
    (
        long entityCategoryId,
        DbCentre existingDb = null,
        bool refreshEntityCache = false
    )
    {
        if (entityCategoryId == 0)
        {
            return null;
        }

        using var db = new DbCentre();
        var productCategory = await (existingDb ?? db).EntityCategories.Query("id = @EntityCategoryId")
            .Params(new { EntityCategoryId = entityCategoryId }).FetchAsync<EntityCategory>();
        if (productCategory?.Id > 0 && refreshEntityCache)
        {
            OSiteNavigationItem productCatNavItem = null;
            switch (productCategory.EntityType)
            {
                // Only these three types are looked up as navigation items, using the category id
                // itself as the item id. Every other type queues no jobs.
                case EntityType.SiteNavigation:
                case EntityType.SiteNavigationItem:
                case EntityType.StaticPage:
                    productCatNavItem = await OSiteNavigationItemCommand.GetNavigationItemAsync
                        (entityCategoryId);
                    break;

                default:
                    break;
            }
            // For a navigation item that is found, the item, its parent (if it has one) and its
            // owning site are each queued for refresh, so a menu change reaches both the item and
            // the site that renders it.
            if (productCatNavItem?.Id > 0)
            {
                OeCore.Instance.QueueJob<OSiteNavigationItem>(JobQueueType.RemoteEntityCacheRefresh, entityCategoryId);
                if (productCatNavItem.ParentId > 0)
                {
                    OeCore.Instance.QueueJob<OSiteNavigationItem>(JobQueueType.RemoteEntityCacheRefresh,
                        productCatNavItem.ParentId);
                }
                OeCore.Instance.QueueJob<OSite>(JobQueueType.RemoteEntityCacheRefresh,
                    productCatNavItem.SiteId);
            }
        }
        return productCategory;
    }

    /// <summary>
    /// Public wrapper around the internal update. It rejects a missing category, a non-positive Id
    /// or a non-positive AccountId, forces the status to Active, runs the update in its own
    /// transaction and returns the re-read category, or null on any failure.
    /// </summary>
    public static async Task<EntityCategory> UpdateEntityCategoryAsync(EntityCategory category)
    {
        if ((null == category || category.Id <= 0) || category.AccountId <= 0)
        {
            return null;
        }

        if (category.Status != EntityStatus.Active)
        {
            category.Status = EntityStatus.Active;
        }

        using var db       = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        try
        {
            // The internal overload catches its own exceptions and returns 0. In that case this
            // method skips the commit and returns null, and the catch below is not reached.
            var id = await UpdateEntityCategoryAsync(category, db);
            if (id > 0)
            {
                transaction.Commit();
                return await GetEntityCategoryAsync(id, db,true);
            }
        }
        catch (Exception e)
        {
            OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e, e.Message);
            transaction.Rollback();
        }

        return null;
    }

    /// <summary>
    /// Updates the row and keeps hasChild consistent on every category the change touches. Returns
    /// the category id, or 0 when validation, the update or the re-read fails, or when an exception
    /// occurs (which is logged). It does not commit, so the caller owns the transaction.
    /// </summary>
    internal static async Task<long> UpdateEntityCategoryAsync(EntityCategory category, DbCentre db)
    {
        if ((null == category || category.Id <= 0) || category.AccountId <= 0)
        {
            return 0;
        }

        if (category.Status != EntityStatus.Active)
        {
            category.Status = EntityStatus.Active;
        }

        try
        {
            // The stored parentId is read before the update, because afterwards the old parent can
            // no longer be found.
            var originalProductParentId = await db.ExecuteScalarAsync<long>
            (
                "select parentId from EntityCategories where id=@Id",
                new { Id = category.Id }
            );
            var exeResult = await db.EntityCategories.Update(category, "id = @Id")
                .AddParams(new { Id = category.Id }).ExecuteAsync();
            if (exeResult > 0)
            {
                // When a category moves, for example category 7 from parent 3 to parent 5, both
                // parents lose or gain a child. So hasChild is recomputed on 3 and on 5 and both
                // caches are refreshed, before category 7's own flag is recomputed below.
                if (category.ParentId != originalProductParentId)
                {
                    if (originalProductParentId > 0)
                    {
                        await UpdateHasChildAsync(db, originalProductParentId);
                        await GetEntityCategoryAsync(originalProductParentId, db,true);
                    }

                    if (category.ParentId > 0)
                    {
                        await UpdateHasChildAsync(db, category.ParentId);
                        await GetEntityCategoryAsync(category.ParentId, db,true);
                    }
                }

                // The category's own flag is recomputed as well, since a status or hierarchy
                // change can alter whether it has active children.
                await UpdateHasChildAsync (db, category.Id);
                category = await GetEntityCategoryAsync(category.Id, db, true);
                return category?.Id ?? 0;
            }
        }
        catch (Exception e)
        {
            OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e, e.Message);
        }

        return 0;
    }

    /// <summary>
    /// Sets hasChild to 1 when at least one category whose parentId is this id has status 10, and
    /// to 0 otherwise. It then runs the flat hierarchy stored procedure. A null db or a
    /// non-positive id does nothing.
    /// </summary>
    internal static async Task UpdateHasChildAsync (DbCentre db, long categoryId)
    {
        if(db == null)
        {
            return;
        }

        if (categoryId > 0)
        {
            await db.ExecuteAsync("update EntityCategories set hasChild=IIF((select count(id) from EntityCategories p where p.parentId=EntityCategories.id and p.status=10)=0,0,1) where id=@CategoryId",new { CategoryId = categoryId});

            var parentCategoryId = await db.ExecuteScalarAsync<long>("select parentId from EntityCategories where Id=@categoryId",
                new {categoryId });
            // The stored procedure is given the category's parent when it has one, and the
            // category itself only when it is top-level.
            var cleanedUpCategory = categoryId;
            if (parentCategoryId > 0)
            {
                cleanedUpCategory = parentCategoryId;
            }

            await db.ExecuteAsync("sp_CleanEntityCategoryFlatHierarchy", new {CategoryId = cleanedUpCategory}, CommandType.StoredProcedure);
        }
    }

    /// <summary>
    /// Soft-deletes a category by setting its status to Deleted. The same update also marks every
    /// row that the flattened hierarchy view lists under it, so whole subtrees are removed
    /// together. It returns true only if the re-read row shows Deleted.
    /// </summary>
    public static async Task<bool> DeleteEntityCategoryAsync(long categoryId)
    {
        if (categoryId > 0)
        {
            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            try
            {
                var exeResult = await db.ExecuteAsync("update EntityCategories set status=@Status where Id=@Id or Id in (select id from vw_FlattenedEntityCategoryHierarchy where parentId = @Id)",
                    new { Status = EntityStatus.Deleted, id = categoryId });
                // When no row matched, the transaction is rolled back and false is returned.
                if (exeResult > 0)
                {
                    var productCategoryParentId = await
                        db.ExecuteScalarAsync<long>("select parentId from EntityCategories where id=@Id",
                            new { Id = categoryId });
                    // Only the parent needs hasChild recomputed, because the deleted category and
                    // its descendants are no longer active children of anything.
                    if (productCategoryParentId > 0)
                    {
                        await UpdateHasChildAsync(db, productCategoryParentId);
                    }
                    transaction.Commit();
                    // The re-read happens after commit, on the same connection, with cache refresh
                    // enabled.
                    var productCategory = await GetEntityCategoryAsync(categoryId, db, true);
                    return productCategory?.Status == EntityStatus.Deleted;
                }

                transaction.Rollback();
            }
            catch (Exception e)
            {
                OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e, e.Message);
                transaction.Rollback();
            }
        }

        return false;
    }

    /// <summary>
    /// Removes one entity-to-category link and optionally deletes the category once no other entity
    /// uses it. Both associations must name the same category, both types must be non-Default and
    /// both entity ids must be positive. Only the association table of entityType is written, while
    /// the owner's table suffix only has to exist. Returns false when any step fails.
    /// </summary>
    public static async Task<bool> DeleteEntityCategoryByAssociationAsync
    (
        EntityType ownerEntityType,
        EntityCategoryAssociation ownerEntityCategoryAssociation,
        EntityType entityType,
        EntityCategoryAssociation entityCategoryAssociation,
        bool deleteOwnerEntityCategoryIfNoMoreEntities = false,
        DbCentre existingDb = null
    )
    {
        if (ownerEntityType == EntityType.Default || entityType == EntityType.Default ||
            !(ownerEntityCategoryAssociation?.EntityId > 0) ||
            !(ownerEntityCategoryAssociation?.EntityCategoryId > 0) ||
            !(entityCategoryAssociation?.EntityId > 0) ||
            entityCategoryAssociation?.EntityCategoryId != ownerEntityCategoryAssociation.EntityCategoryId)
        {
            return false;
        }

        using var newDb = new DbCentre();
        var db = existingDb ?? newDb;
        // The transaction is opened on newDb. It is committed only when no existingDb was
        // supplied, which leaves the outcome of shared connections to the caller.
        using var trans = await newDb.GetDbTransactionAsync();
        var entityAssociationTableSuffix = entityType.GetEntityAssociationTableSuffix(EntityAssociationTableSearchType.EntityCategoryTable);
        var ownerEntityAssociationTableSuffix = ownerEntityType.GetEntityAssociationTableSuffix(
            EntityAssociationTableSearchType.EntityCategoryTable);
        if (!entityAssociationTableSuffix.IsNotNullOrEmpty()
            || !ownerEntityAssociationTableSuffix.IsNotNullOrEmpty())
        {
            return false;
        }

        const string whereClause = "entityId = @entityId and entityCategoryId = @entityCategoryId";
        var queryString = $"delete from entityCategories{entityAssociationTableSuffix} where {whereClause}";

        var success = (await db.EntityCategories.FullQuery(queryString).Params(new
            {
                entityId = entityCategoryAssociation.EntityId,
                entityCategoryId = entityCategoryAssociation.EntityCategoryId
            }).
            ExecuteAsync()) > 0;

        // No link row was deleted, so the link did not exist. The method returns false before any
        // category deletion is considered.
        if (!success)
        {
            return false;
        }

        if (deleteOwnerEntityCategoryIfNoMoreEntities)
        {
            // Counts the links that other entities still hold to the same category in the same
            // association table. A count of 0 means the removed link was the last one.
            var isAssociationExist = await db.EntityCategories.FullQuery
                    ($"select count(*) from EntityCategories{entityAssociationTableSuffix} where entityCategoryId = @entityCategoryId and entityId != @entityId")
                .Params
                (
                    new
                    {
                        entityId = entityCategoryAssociation.EntityId,
                        entityCategoryId = entityCategoryAssociation.EntityCategoryId
                    }
                ).ExecuteScalarAsync<int>();

            if (isAssociationExist == 0)
            {
                // This is a hard delete of the category row, unlike the status-based delete in
                // DeleteEntityCategoryAsync.
                success = (await db.EntityCategories.Delete("Id = @entityCategoryId")
                    .Params(new { entityCategoryId = entityCategoryAssociation.EntityCategoryId }).ExecuteAsync()) > 0;
            }
        }

        if (!success)
        {
            return false;
        }

        if (existingDb is null)
        {
            trans.Commit();
        }
        return true;
    }

    /// <summary>
    /// Makes the active categories linked to an entity equal to the given associations by removing
    /// and adding only the differences. It returns the resulting categories, or an empty collection
    /// on invalid input or any failure. For example, with existing categories {1,2,3} and new
    /// associations for {2,3,4}, it deletes the link to 1, inserts the link to 4 and returns
    /// categories {2,3,4}.
    /// </summary>
    public static async Task<EntityCategoryCollection> UpdateEntityCategoryByAssociationsAsync
    (
        long accountId,
        EntityType ownerEntityType,
        long ownerEntityId,
        EntityType entityType,
        long entityId,
        IEnumerable<EntityCategoryAssociation> associations,
        bool deleteOwnerEntityCategoryIfNoMoreEntities = false,
        DbCentre existingDb = null
    )
    {
        if (ownerEntityType != EntityType.Default
            && entityType != EntityType.Default
            && ownerEntityId > 0
            && entityId > 0)
        {
            // newDb and its transaction are always created, even when existingDb is used for the
            // work.
            using var newDb = new DbCentre();
            using var trans = await newDb.GetDbTransactionAsync();
            var db = existingDb ?? newDb;
            var entityAssociationTableSuffix = entityType.GetEntityAssociationTableSuffix(EntityAssociationTableSearchType.EntityCategoryTable);
            var ownerEntityAssociationTableSuffix = ownerEntityType.GetEntityAssociationTableSuffix
            (
                EntityAssociationTableSearchType.EntityCategoryTable
            );

            if (entityAssociationTableSuffix.IsNotNullOrEmpty()
                && ownerEntityAssociationTableSuffix.IsNotNullOrEmpty())
            {
                //! We will try for a shortcut here for the sake of performance
                //* We will compare the existing category association with the new one
                //* If they are same then we will do nothing
                //* If they are different then we will update the categories

                //* We have to create a list of category ids to update

                var existingEntityAssociations = await GetEntityCategoriesAsync
                (
                    entityType,
                    accountId,
                    entityId,
                    parentCategoryId: null,
                    ownerEntityType: ownerEntityType,
                    categoryStatus: EntityStatus.Active
                );

                // Both sets are matched on category id. These queries run when enumerated, so
                // itemsToDelete is evaluated again in the loop and in the Contains check below,
                // against the same in-memory lists.
                var itemsToDelete = existingEntityAssociations?.Where(item => associations.Count(c => c.EntityCategoryId == item.Id) == 0);
                var itemsToAdd = associations.Where(item => existingEntityAssociations.Count(c => c.Id == item.EntityCategoryId) == 0);

                var success = true;
                var entityCatIds = new List<long>();

                //* We will delete all the items that are not present in the new associations
                foreach (var item in itemsToDelete)
                {
                    success = await DeleteEntityCategoryByAssociationAsync
                    (
                        ownerEntityType,
                        new EntityCategoryAssociation
                        {
                            EntityCategoryId = item.Id,
                            EntityId = ownerEntityId
                        },
                        entityType,
                        new EntityCategoryAssociation
                        {
                            EntityCategoryId = item.Id,
                            EntityId = entityId
                        },
                        deleteOwnerEntityCategoryIfNoMoreEntities,
                        db
                    );

                    if (!success)
                    {
                        break;
                    }
                }
                
                //* Remove categories in the delete list as these are operations on product category associations only
                //* and the categories are not to be deleted (as they are shared across multiple entites)
                existingEntityAssociations?.ForEach((EntityCategory item) =>
                {
                    if (itemsToDelete is null || !itemsToDelete.Contains(item))
                    {
                        entityCatIds.Add(item.Id);
                    }
                });

                var associationsToAdd = new List<KeyValuePair<Type, long>>();
                foreach (var item in itemsToAdd)
                {
                    // A new category id is added to the result list before the insert is
                    // attempted.
                    if (!entityCatIds.Contains(item.EntityCategoryId))
                    {
                        entityCatIds.Add(item.EntityCategoryId);
                    }
                    // success may already be false from the delete loop. In that case no inserts
                    // run and an empty collection is returned.
                    if (!success || !entityAssociationTableSuffix.IsNotNullOrEmpty()
                        || !ownerEntityAssociationTableSuffix.IsNotNullOrEmpty())
                    {
                        success = false;
                        break;
                    }
                    TorroZo.Restme.Dapper.TorroZoDbQueryString queryString = null;
                    // Each entity type has its own association table. The type recorded in
                    // associationsToAdd decides which cache is refreshed after commit, and
                    // AccountCustomerGroup records none. A type not listed here leaves queryString
                    // null.
                    switch (entityType)
                    {
                        case EntityType.SiteContentCategory:
                            queryString = db.EntityCategorySiteContentAssociations.Insert(item);
                            associationsToAdd.Add(new KeyValuePair<Type, long>(typeof(OSiteContent), item.EntityId));
                            break;

                        case EntityType.SiteProductCategory:
                            queryString = db.EntityCategorySiteProductAssociations.Insert(item);
                            associationsToAdd.Add(new KeyValuePair<Type, long>(typeof(Product), item.EntityId));
                            break;
                        
                        case EntityType.AccountCustomerGroup:
                            queryString = db.EntityCategoryCustomerGroupAssociations.Insert(item);
                            break;
                        
                        case EntityType.InventoryLocation:
                            queryString = db.EntityCategoryInventoryLocationAssociation.Insert(item);
                            associationsToAdd.Add(new KeyValuePair<Type, long>(typeof(InventoryLocation), item.EntityId));
                            break;
                        
                        case EntityType.Customer:
                            // The customer association is built by a JSON round trip from the
                            // generic association into the customer-in-group type, so that the
                            // creation time can be set on it.
                            var association = item?.JsonSerialize()?.JsonDeserialize<EntityCategoryCustomerInGroupAssociation>(true);
                            association.CreatedOnUtc = DateTime.UtcNow;
                            queryString = db.EntityCategoryCustomerInGroupAssociations.Insert(association);
                            associationsToAdd.Add(new KeyValuePair<Type, long>(typeof(Stripe.Customer), item.EntityId));

                            break;
                    }
                    // One failed insert stops the loop, and the method then returns an empty
                    // collection without committing.
                    success = await queryString.ExecuteInsertAsync() > 0;
                    if (!success)
                    {
                        break;
                    }
                }

                if (!success)
                {
                    return new EntityCategoryCollection();
                }

                if (existingDb is null)
                {
                    trans.Commit();
                }

                // Cache refresh jobs are queued only after the commit decision, one per inserted
                // link, keyed by the linked entity id.
                if (associationsToAdd?.Count > 0)
                {
                    foreach (var association in associationsToAdd)
                    {
                        OeCore.Instance.QueueJob(association.Key, JobQueueType.RemoteEntityCacheRefresh,
                            association.Value);
                    }
                }

                // The result is fetched by id through db. An empty id list returns an empty
                // collection.
                return await GetEntityCategoriesAsync(entityCatIds.ToArray(), db);
            }
        }

        return new EntityCategoryCollection();
    }

    /// <summary>
    /// Inserts the category row and, for types that have an association table, the link row to its
    /// EntityId. It returns the new id, or 0 if either insert reports no result. It does not commit
    /// and does not roll back, so a failed link insert leaves the category row to the caller's
    /// transaction.
    /// </summary>
    internal static async Task<long> CreateNewCategoryInDbAsync(EntityCategory entityCategory, DbCentre db)
    {
        var response = await db.EntityCategories.Insert(entityCategory, null, null, true).ExecuteInsertAsync();
        var entityCategoryId = response;

        var exeResult = entityCategoryId > 0;
        if (!exeResult)
        {
            return 0;
        }

        var suffix = entityCategory.EntityType.GetEntityAssociationTableSuffix(EntityAssociationTableSearchType.EntityCategoryTable);
        if (suffix.IsNotNullOrEmpty())
        {
            // An associated type with no EntityId throws after the category row is already
            // inserted. The calling transaction must roll back to remove that row.
            if (entityCategory.EntityId <= 0)
            {
                throw new TorroZoSecurityException("Requested category require entityId attached.");
            }

            response = await db.EntityCategories.FullQuery(
                $"Insert Into EntityCategories{suffix}(EntityId, EntityCategoryId) values(@EntityId, @EntityCategoryId)"
            ).Params(new { entityId = entityCategory.EntityId, EntityCategoryId = entityCategoryId }).ExecuteInsertAsync();

            exeResult = response > 0;
        }
        
        // The parent's hasChild is recomputed only when both inserts succeeded, so a new child
        // marks its parent as having children.
        if (entityCategory.ParentId > 0 && exeResult)
        {
            await UpdateHasChildAsync(db, entityCategory.ParentId);
        }

        return exeResult ? entityCategoryId : 0;
    }
}
