/*
 * Creates, reads, updates, archives and lists entity field definitions kept in the EntityFields
 * table, each with an optional link row in an association table chosen by entity type. Writes run
 * inside a DbCentre transaction. After commit, a field tied to a site or site theme triggers a
 * rebuild of that site's cache. Single reads try PlatformIndex first, then fall back to the
 * database and index what they load. Listing runs two queries: one over a view picks and pages the
 * matching ids, and a second loads the full rows for those ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Nest;
using TorroZo.Common.Entities;
using TorroZo.Common.Sites;
using TorroZo.Data.Sites;
using TorroZo.Restme;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Data.Entities;

public static class EntityFieldCommand
{
    /// <summary>
    /// A null field matches no case and passes. Theme fields always pass. For a site field, an
    /// AccountId of exactly 1 is accepted and rewritten to 0 before it is saved, and any other
    /// value throws. Account and User fields need a positive AccountId. Every other type passes
    /// unchanged.
    /// </summary>
    static void EntityTypeCheck(EntityField field)
    {
        switch (field?.FieldEntityType)
        {
            case EntityType.OSiteTheme:
                return;
            case EntityType.OSite:
                if (field.AccountId == 1)
                {
                    field.AccountId = 0;
                    return;
                }

                throw new TorroZoSecurityException(
                    "Website settings are not configurable by end users.");
            case EntityType.Account:
            case EntityType.User:
                if (field.AccountId <= 0)
                {
                    throw new TorroZoSecurityException(
                        "Invalid TorroZo account");
                }

                break;
        }
    }

    public static async Task<EntityField> CreateFieldAsync(EntityField field)
    {
        // A null field or an empty name returns null before any check or database work.
        if (field is null || !StringExtensions.IsNotNullOrEmpty(field.Name))
        {
            return null;
        }
        // This runs before the insert, so a site field is saved with its normalised AccountId. A
        // rejected field throws a TorroZoSecurityException instead of returning null.
        EntityTypeCheck(field);
        field.Status = EntityStatus.Active;
        // A caller-supplied CreatedOnUtc is kept only when it is a valid SQL datetime. Otherwise
        // it becomes the current UTC time.
        if (!DateTimeUtils.IsValidSqlDateTime(field.CreatedOnUtc))
        {
            field.CreatedOnUtc = DateTime.UtcNow;
        }

        field.UpdatedOnUtc = DateTime.UtcNow;
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        var newId = await CreateEntityFieldAsync(field, db);
        // This returns before Commit, so neither the field row nor its link row is committed.
        if (newId <= 0)
        {
            return null;
        }

        transaction.Commit();
        // A site field rebuilds its own site, taken from EntityId. A theme field instead looks up
        // the theme by CustomEntityId and rebuilds that theme's SiteId.
        long siteIdToRebuild = 0;
        if (field.EntityId > 0)
        {
            if (field.FieldEntityType == EntityType.OSite && field.EntityId > 0)
            {
                siteIdToRebuild = field.EntityId;
            }

            if (field.FieldEntityType == EntityType.OSiteTheme && field.EntityId > 0)
            {
                var theme = await OSiteThemeCommand.GetThemeAsync(field.CustomEntityId);
                if (theme?.SiteId > 0)
                {
                    siteIdToRebuild = theme.SiteId;
                }
            }
        }

        if (siteIdToRebuild > 0)
        {
            // The rebuild is not awaited, so the new field is returned without waiting for the
            // cache.
            ThreadUtils.RunInBackgroundAndForget(OSiteCommand.RebuildSiteCacheAsync(siteIdToRebuild));
        }

        // skipCache forces a database read, which also re-indexes the stored row.
        return await GetFieldAsync(newId, skipCache: true);
    }

    /// <summary>
    /// Inserts the field row. When EntityId is positive and the type has a non-empty association
    /// suffix, it also inserts an (EntityId, EntityFieldId) row into "EntityFields" plus that
    /// suffix. It returns the new id only if every insert it attempted succeeded, and 0 otherwise.
    /// </summary>
    static async Task<long> CreateEntityFieldAsync(EntityField field, DbCentre db)
    {
        if (db == null)
        {
            return 0;
        }

        // The dates are set again here so the method is complete even when called with a field
        // that has not been prepared.
        if (!DateTimeUtils.IsValidSqlDateTime(field.CreatedOnUtc))
        {
            field.CreatedOnUtc = DateTime.UtcNow;
        }

        field.UpdatedOnUtc = DateTime.UtcNow;
        var newId = await db.EntityFields.Insert(field).ExecuteInsertAsync();
        var result = newId > 0;
        if (result && field.EntityId > 0 && EntityUtils.GetEntityAssociationTableSuffix(field.FieldEntityType,
                EntityAssociationTableSearchType.EntityFieldTable, field.CustomEntityType).IsNotNullOrEmpty())
        {
            result =
                await db.EntityFields.FullQuery(
                        "Insert Into EntityFields" +
                        EntityUtils.GetEntityAssociationTableSuffix(field.FieldEntityType, EntityAssociationTableSearchType
                            .EntityFieldTable, field.CustomEntityType) +
                        "(EntityId, EntityFieldId) values(@EntityId, @EntityFieldId)")
                    .Params(new {field.EntityId, EntityFieldId = newId}).ExecuteInsertAsync() >
                0;
        }

        return result ? newId : 0;
    }

    /// <summary>
    /// An index hit counts only when its Id equals the requested id. Otherwise the row is fetched
    /// from the database and indexed if found, and null is returned when no row exists.
    /// </summary>
    public static async Task<EntityField> GetFieldAsync(long fieldId, bool skipCache = false)
    {
        if (fieldId <= 0)
        {
            return null;
        }
        var field = skipCache
            ? default
            : await PlatformIndex.GetFromIndexAsync<EntityField>(fieldId);
        if (field?.Id == fieldId)
        {
            return field;
        }

        using var db = new DbCentre();
        field = await db.EntityFields.Query("Id = @FieldId")
            .Params(new {FieldId = fieldId}).FetchAsync<EntityField>();
        if (field?.Id == fieldId)
        {
            await PlatformIndex.IndexItAsync(field);
        }

        return field;
    }

    public static async Task<EntityField> UpdateFieldAsync(EntityField field)
    {
        if (field is not {Id: > 0} || !field.Name.IsNotNullOrEmpty())
        {
            return null;
        }

        // Status is forced to Active, so updating an archived field makes it active again.
        field.Status = EntityStatus.Active;
        field.UpdatedOnUtc = DateTime.UtcNow;
        EntityTypeCheck(field);
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        // If no row has this Id, zero rows are affected and null is returned before Commit.
        if (await db.EntityFields.Update(field, "Id = @Id", null, new[] {"CreatedOnUtc"})
                .ExecuteAsync() <= 0)
        {
            return null;
        }

        transaction.Commit();
        // Unlike create, the cache rebuild is awaited here, so the caller waits for it.
        if (field.EntityId > 0)
        {
            if (field is {FieldEntityType: EntityType.OSite, EntityId: > 0})
            {
                await OSiteCommand.RebuildSiteCacheAsync(field.EntityId);
            }
            if (field is {FieldEntityType: EntityType.OSiteTheme, EntityId: > 0})
            {
                var oTheme = await OSiteThemeCommand.GetThemeAsync(field.CustomEntityId);
                if (oTheme?.SiteId > 0)
                {
                    await OSiteCommand.RebuildSiteCacheAsync(oTheme.SiteId);
                }
            }

        }

        return await GetFieldAsync(field.Id, skipCache: true);
    }

    public static async Task<bool> DeleteFieldAsync(long fieldId)
    {
        if (fieldId <= 0)
        {
            return false;
        }

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        var success = await db.EntityFields.Update(new Dictionary<string, string>
        {
            {nameof(EntityField.Status), "EntityStatus"},
            {nameof(EntityField.UpdatedOnUtc), nameof(EntityField.UpdatedOnUtc)},
        }, "Id=@FieldId",
            new
            {
                FieldId = fieldId,
                EntityStatus = EntityStatus.Archived,
                UpdatedOnUtc = DateTime.UtcNow
            }).ExecuteAsync() > 0;
        if (success)
        {
            // The check is >= 0 because a field with no values updates zero rows and still counts
            // as success.
            success = await db.ExecuteAsync(
                "update entityfieldValues set status=@EntityStatus where entityfieldid=@FieldId",
                new {EntityStatus = EntityStatus.Archived, FieldId = fieldId}) >= 0;
        }

        if (!success)
        {
            return false;
        }

        // Commit happens before the background work, so that work's separate read sees the
        // Archived status.
        transaction.Commit();

        // index and cache now

        ThreadUtils.RunInBackgroundAndForget(Task.Run(async () =>
        {
            // A new DbCentre is opened because the outer one is disposed when the method returns,
            // while this work may still be running.
            using var inDb = new DbCentre();
            var field = await inDb.EntityFields.Query("Id = @FieldId")
                .Params(new {FieldId = fieldId}).FetchAsync<EntityField>();
            if (field != null && field.Id > 0)
            {
                // Re-indexing matters because GetFieldAsync returns index hits whatever their
                // status. Afterwards those hits carry Archived.
                ThreadUtils.RunInBackgroundAndForget(PlatformIndex.IndexItAsync(field));
                if (field.EntityId > 0)
                {
                    if (field.FieldEntityType == EntityType.OSite && field.EntityId > 0)
                    {
                        ThreadUtils.RunInBackgroundAndForget(OSiteCommand.RebuildSiteCacheAsync(field.EntityId));
                    }
                    else if (field.FieldEntityType == EntityType.OSiteTheme && field.EntityId > 0)
                    {
                        var theme = await OSiteThemeCommand.GetThemeAsync(field.CustomEntityId);
                        if (theme?.SiteId > 0)
                        {
                            ThreadUtils.RunInBackgroundAndForget(OSiteCommand.RebuildSiteCacheAsync(theme.SiteId));
                        }

                    }

                }
            }
        }));
        // This returns true as soon as the commit is done, before the index and cache work
        // finishes.
        return true;
    }

    public static async Task<EntityFieldCollection> GetFieldsAsync(int pageIndex, int pageSize,
        EntityType entityType,
        long accountId = 0,
        EntityFieldType? entityFieldType = null,
        long fieldGroupId = 0, string fieldAlias = null, string fieldName = null,
        bool? isMandatory = null, long fieldEntityId = 0, CustomEntityType? customEntityType = null,
        long customEntityOwnerId = 0, bool skipCache = true)
    {
        var result = new EntityFieldCollection();
        using var db = new DbCentre();
        // Every query is limited to the given FieldEntityType and to Active rows. Each optional
        // filter is added only when its argument is set.
        var sqlCondition = " FieldEntityType=@EntityType and status=@EntityStatus ";
        if (accountId > 0)
        {
            // Rows with a null accountId match any account as well as the requested one.
            sqlCondition += " and (accountId = @AccountId or accountId is null )";
        }

        if (entityFieldType != null)
        {
            sqlCondition += " and fieldType=@EntityFieldType";
        }

        if (fieldGroupId > 0)
        {
            sqlCondition += " and fieldGroupId=@FieldGroupId";
        }

        if (fieldAlias.IsNotNullOrEmpty())
        {
            // This is a prefix match: alias "head" matches "header" and "heading".
            sqlCondition += " and alias like @FieldAlias+'%'";
        }

        if (fieldName.IsNotNullOrEmpty())
        {
            sqlCondition += " and fieldName=@FieldName";
        }

        if (isMandatory.HasValue)
        {
            sqlCondition += " and isMandatory=@IsMandatory";
        }

        if (customEntityType != null)
        {
            sqlCondition += " and customEntityType=@CustomEntityType";
        }

        // If the entity type has no association suffix, this filter is dropped and fieldEntityId
        // has no effect.
        if (fieldEntityId > 0)
        {
            var tableName = EntityUtils.GetEntityAssociationTableSuffix(entityType,
                EntityAssociationTableSearchType.EntityFieldTable,
                customEntityType ?? default);
            if (tableName.IsNotNullOrEmpty())
            {
                sqlCondition += " and id in (select entityFieldId from EntityFields" + tableName +
                                " where EntityId=@FieldEntityId)";
            }
        }

        if (customEntityOwnerId > 0)
        {
            // The owner filter uses the suffix for the custom entity type alone. It is skipped
            // when that suffix is empty.
            var tableName =
                EntityUtils.GetEntityAssociationTableSuffix(customEntityType ?? default);
            if (tableName.IsNotNullOrEmpty())
            {
                sqlCondition +=
                    " and CustomEntityId in (select customEntityId from Entities_CustomEntities" +
                    tableName +
                    " where OwnerId=@CustomEntityOwnerId)";
            }
        }

        // Both queries use the same ordering so the loaded rows keep the order in which the ids
        // were paged.
        var orderBy = "sortOrder asc, fieldGroupName asc, name asc";
        // The first query selects only ids and sort columns from vw_EntityFields, paged by
        // pageIndex and pageSize. Its TotalRecordsCount holds the total number of matches.
        var fieldIds = await db.EntityFields
            .Paginated(
                db.EntityFields.FullQuery("select id, sortOrder, fieldGroupName, name from vw_EntityFields where " +
                                          sqlCondition)
                    .Params(new
                    {
                        EntityStatus = EntityStatus.Active, AccountId = accountId, EntityFieldType = entityFieldType,
                        EntityType = entityType,
                        FieldGroupId = fieldGroupId, FieldAlias = fieldAlias, FieldName = fieldName,
                        IsMandatory = isMandatory ?? false, FieldEntityId = fieldEntityId,
                        CustomEntityType = customEntityType ?? default,
                        CustomEntityOwnerId = customEntityOwnerId
                    }),
                pageIndex,
                pageSize,
                orderBy).FetchAsync<EntityField, EntityFieldCollection>();
        if (fieldIds?.Count > 0)
        {
            // The id list already holds at most one page, so it is fetched as page 0 with the same
            // pageSize. For example, ids 5 and 9 produce "Id in (5,9)".
            result = await db.EntityFields
                .Paginated(
                    db.EntityFields.Query("Id in (" +
                                         string.Join(",",
                                             fieldIds.Select(item => item.Id)) + ")"),
                    0,
                    pageSize,
                    orderBy).FetchAsync<EntityField, EntityFieldCollection>();
            if (result != null)
            {
                // The total is copied from the first query because the second one only sees this
                // page's ids.
                result.TotalRecordsCount = fieldIds.TotalRecordsCount;
            }

            return result;
        }

        // With no matches, an empty collection is returned rather than null.
        return result;
    }
}
