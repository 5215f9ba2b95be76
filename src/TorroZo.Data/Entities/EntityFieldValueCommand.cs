/*
 * Creates, reads, updates, soft-deletes and lists entity field values, which are stored in the
 * EntityFieldValues table and linked to their owners through per-entity association tables. Writes
 * run inside a DbCentre transaction, go through ValueCheck first and commit only when every step
 * reports success. After a commit, the code queues reindex jobs for the affected site, theme,
 * content or value. Reads try the platform index or Elasticsearch first and fall back to SQL, and
 * single reads write what they find back into the index.
 */
using System.Threading.Tasks;
using TorroZo.Common.Entities;
using TorroZo.Common.Sites;
using TorroZo.Common.Workflows;
using TorroZo.Data.Sites;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Utils;
// ReSharper disable PossibleMultipleEnumeration

namespace TorroZo.Data.Entities;

/// <summary>
/// Every method is static and opens its own DbCentre, except CreateEntityValueAsync, which works
/// inside the caller's connection and transaction.
/// </summary>
public static class EntityFieldValueCommand
{
    /// <summary>
    /// Runs before any insert or update and throws instead of returning false, so a failing value
    /// aborts the whole call, including a batch in UpdateOrCreateValuesAsync.
    /// </summary>
    private static void ValueCheck(EntityFieldValue fieldValue)
    {
        if (fieldValue.EntityFieldId <= 0L)
        {
            throw new TorroZoSecurityException("Entity field id is not present");
        }

        // Only these value types must belong to an owner. Any other field type passes with no
        // entity attached.
        if (fieldValue.EntityFieldType is EntityFieldType.Text or EntityFieldType.TextArea
            or EntityFieldType.RichText or EntityFieldType.Number or EntityFieldType.Json or EntityFieldType.ObjectData)
        {
            // Throws only when both ids are zero or negative. For example, EntityId 0 with
            // CustomEntityId 4 passes.
            if (fieldValue.EntityId is <= 0 && fieldValue.CustomEntityId is <= 0)
            {
                throw new TorroZoSecurityException("Entity value should be attached to an entity");
            }
        }
    }

    /// <summary>
    /// Returns null when the field id is missing or the insert chain yields 0. In that case the
    /// transaction is disposed without Commit, so nothing is kept.
    /// </summary>
    public static async Task<EntityFieldValue?> CreateValueAsync(EntityFieldValue? fieldValue)
    {
        if (fieldValue?.EntityFieldId > 0L)
        {
            // Status is forced to Active whatever the caller sent, because GetValuesAsync only
            // lists Active rows.
            fieldValue.Status = EntityStatus.Active;
            ValueCheck(fieldValue);
            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            var id = await CreateEntityValueAsync(fieldValue, db);

            if (id > 0L)
            {
                fieldValue.Id = id;
                transaction.Commit();
                // Reindex jobs are queued only after Commit, so a queued job always refers to
                // stored data.
                CheckValueReindexJobs(fieldValue);
                // Reloads with skipCache so the caller gets the stored row. GetValueAsync also
                // writes that row into the platform index.
                return await GetValueAsync(id, true);
            }
        }

        return null;
    }

    /// <summary>
    /// Reads through the index first. A cached entry counts only if its Id equals the requested id,
    /// otherwise the database is read.
    /// </summary>
    public static async Task<EntityFieldValue?> GetValueAsync(long valueId, bool skipCache = false)
    {
        if (valueId <= 0L)
        {
            return null;
        }

        var value = skipCache ? null : await PlatformIndex.GetFromIndexAsync<EntityFieldValue>(valueId);
        if (value?.Id == valueId)
        {
            return value;
        }

        using var db = new DbCentre();
        value = await db.EntityFieldValues.Query("Id = @Id").Params(new { Id = valueId })
            .FetchAsync<EntityFieldValue>();
        // Only a row that really matches is indexed, so a miss never puts a null entry into the
        // index.
        if (value?.Id == valueId)
        {
            await PlatformIndex.IndexItAsync(value);
        }

        return value;
    }

    /// <summary>
    /// Needs both a value id and a field id. If either is missing, nothing is touched and null is
    /// returned.
    /// </summary>
    public static async Task<EntityFieldValue?> UpdateValueAsync(EntityFieldValue? fieldValue)
    {
        if (fieldValue?.Id > 0L && fieldValue.EntityFieldId > 0L)
        {
            fieldValue.Status = EntityStatus.Active;
            ValueCheck(fieldValue);
            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            var valueUpdation = await db.EntityFieldValues.Update(fieldValue, "Id=@Id").ExecuteAsync() > 0;
            // For theme values, the theme-template association row must also be updated. Its key
            // is CustomEntityId as EntityId plus the value id, and SiteThemeId is set from
            // EntityId.
            if (fieldValue.CustomEntityId > 0L
                && fieldValue.EntityType == EntityType.SiteTheme && fieldValue.EntityId > 0L)
            {
                if (valueUpdation)
                {
                    valueUpdation = await db.EntityFieldValuesInSiteThemeTemplates.Update(
                        new ThemeSettingValueAssociation
                        {
                            EntityFieldValueId = fieldValue.Id, EntityId = fieldValue.CustomEntityId,
                            SiteThemeId = fieldValue.EntityId
                        }, "EntityId=@EntityId and EntityFieldValueId=@EntityFieldValueId")
                        .Params(new
                            { EntityId = fieldValue.CustomEntityId, EntityFieldValueId = fieldValue.Id, SiteThemeId = fieldValue.EntityId })
                        .ExecuteAsync() > 0;
                }
            }

            // If the value row or the association row was not updated, the method returns before
            // Commit, so neither change is kept.
            if (!valueUpdation)
            {
                return null;
            }

            transaction.Commit();
            var valueData = await GetValueAsync(fieldValue.Id, true);
            if (valueData is { Id: > 0L })
            {
                // The reloaded row's EntityId is replaced with the caller's EntityId, so the
                // reindex keys below use the caller's owner id.
                valueData.EntityId = fieldValue.EntityId;
            }
            CheckValueReindexJobs(valueData);

            return valueData;
        }

        return null;
    }

    /// <summary>
    /// Runs three independent checks, so one value can queue several jobs. For example, a SiteTheme
    /// value with EntityId 5 and CustomEntityId 9 queues ReindexThemeSettingValues with the key
    /// "5-9".
    /// </summary>
    private static void CheckValueReindexJobs(EntityFieldValue? fieldValue)
    {
        if (fieldValue.EntityType == EntityType.SiteSettings && fieldValue.EntityId > 0)
        {
            OeCore.Instance.QueueJob<EntityFieldValueCollection>(JobQueueType.ReindexSiteSettingValues,
                fieldValue.EntityId);
        }

        if (fieldValue.EntityType == EntityType.SiteTheme && fieldValue.EntityId > 0L && fieldValue.CustomEntityId > 0L)
        {
            OeCore.Instance.QueueJob<EntityFieldValueCollection>(JobQueueType.ReindexThemeSettingValues,
                $"{fieldValue.EntityId}-{fieldValue.CustomEntityId}");
        }

        // Site content values trigger a job only for pages and posts. A content value with
        // EntityId 12 and type Page gives the key "12-Page".
        if (fieldValue.EntityType is EntityType.SiteContent && fieldValue.EntityId > 0L)
        {
            if (fieldValue.CustomEntityType is CustomEntityType.Page or CustomEntityType.Post)
            {
                OeCore.Instance.QueueJob<EntityFieldValueCollection>(JobQueueType.ReindexSiteContentSettingValues,
                    $"{fieldValue.EntityId}-{fieldValue.CustomEntityType}");
            }
        }
    }

    /// <summary>
    /// Returns the new id, or 0 on any failure. Callers commit only on a nonzero result, so a
    /// failed association step leaves the inserted row uncommitted in the caller's transaction.
    /// </summary>
    private static async Task<long> CreateEntityValueAsync(EntityFieldValue? fieldValue, DbCentre db)
    {
        if (db is null || fieldValue?.EntityFieldId is null or <= 0)
        {
            return 0L;
        }

        var newId = await db.EntityFieldValues.Insert(fieldValue).ExecuteInsertAsync();
        var isValueCreateSuccess = newId > 0L;
        // A value with no owning entity is kept as an unattached row. It returns its id without
        // any association insert.
        if (!isValueCreateSuccess || fieldValue.EntityId <= 0L)
        {
            return isValueCreateSuccess ? newId : 0L;
        }

        var associationTableSuffix = EntityUtils.GetEntityAssociationTableSuffix
            (fieldValue.EntityType, EntityAssociationTableSearchType.EntityFieldValueTable,
                fieldValue.CustomEntityType);
        // If the entity type has no association table, the value row alone is the result.
        if (!associationTableSuffix.IsNotNullOrEmpty())
        {
            return newId;
        }

        var entityIdParam = fieldValue.EntityId;
        var themeId = fieldValue.CustomEntityId;
        // For theme values, the association row is keyed by CustomEntityId instead of EntityId.
        // The theme id (EntityId) goes into SiteThemeId in the update that follows.
        if (fieldValue.EntityType == EntityType.SiteTheme &&
            entityIdParam > 0L && themeId > 0L)
        {
            entityIdParam = fieldValue.CustomEntityId;
        }

        // The table name is built from the suffix, such as EntityFieldValues plus suffix. The ids
        // are passed as parameters.
        isValueCreateSuccess = await db.EntityFieldValues
            .FullQuery("Insert Into EntityFieldValues" + associationTableSuffix +
                       "(EntityId, EntityFieldValueId) values(@EntityId, @EntityFieldValueId)")
            .Params(new { EntityId = entityIdParam, EntityFieldValueId = newId }).ExecuteInsertAsync() > 0L;

        if (fieldValue.CustomEntityId > 0L && fieldValue.EntityType == EntityType.SiteTheme && fieldValue.EntityId > 0L)
        {
            if (isValueCreateSuccess)
            {
                isValueCreateSuccess = await db.EntityFieldValuesInSiteThemeTemplates.Update(
                    new ThemeSettingValueAssociation
                    {
                        EntityFieldValueId = newId, EntityId = entityIdParam, SiteThemeId = fieldValue.EntityId
                    }, "EntityId=@EntityId and EntityFieldValueId=@EntityFieldValueId")
                    .Params(new { EntityId = entityIdParam, EntityFieldValueId = newId, SiteThemeId = fieldValue.EntityId })
                    .ExecuteAsync() > 0;
            }
        }

        return isValueCreateSuccess ? newId : 0L;
    }

    /// <summary>
    /// Processes a batch in one transaction. An empty collection comes back if the input is null or
    /// empty, if any value lacks a positive EntityFieldId, or if any step fails.
    /// </summary>
    public static async Task<EntityFieldValueCollection> UpdateOrCreateValuesAsync(
        EntityFieldValueCollection? values)
    {
        var resultIds = new List<long>();
        // The Count comparison requires every item to carry a positive field id, not just some of
        // them.
        if (!(values?.Count > 0) || values.Count(v => v.EntityFieldId > 0) != values.Count)
        {
            return new EntityFieldValueCollection();
        }

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        var exeResult = true;
        foreach (EntityFieldValue? v in values)
        {
            // Starts as the caller's id. For new values it is replaced by the id from the insert.
            var resultId = v.Id;
            v.Status = EntityStatus.Active;
            ValueCheck(v);
            if (v.Id > 0L)
            {
                // Existing ids are looked up first. An id with no matching row is neither updated
                // nor rejected, and it still reaches the result list below.
                var eFieldValue = await db.EntityFieldValues.Query("Id=@Id").Params(new { Id = v.Id })
                    .FetchAsync<EntityFieldValue>();
                if (eFieldValue?.Id == v.Id)
                {
                    // The && stops any further updates once an earlier step has failed. Because
                    // exeResult is never reset, one failure decides the whole batch.
                    exeResult = exeResult && await db.EntityFieldValues.Update(v, "Id = @Id").ExecuteAsync() > 0;
                    if (v.CustomEntityId > 0L
                        && v.EntityType == EntityType.SiteTheme && v.EntityId > 0L)
                    {
                        if (exeResult)
                        {
                            exeResult = await db.EntityFieldValuesInSiteThemeTemplates.Update(
                                    new ThemeSettingValueAssociation
                                    {
                                        EntityFieldValueId = v.Id, EntityId = v.CustomEntityId,
                                        SiteThemeId = v.EntityId
                                    }, "EntityId=@EntityId and EntityFieldValueId=@EntityFieldValueId")
                                .Params(new
                                {
                                    EntityId = v.CustomEntityId, EntityFieldValueId = v.Id, SiteThemeId = v.EntityId
                                })
                                .ExecuteAsync() > 0;
                        }
                    }
                }
                else if (eFieldValue?.Id is > 0L)
                {
                    throw new TorroZoSecurityException("Invalid value id identified - not matching with db records");
                }
            }
            else
            {
                // New values are inserted only while the batch is still succeeding.
                if (exeResult)
                {
                    resultId = await CreateEntityValueAsync(v, db);
                    v.Id = resultId;
                    exeResult = resultId > 0L;
                }
            }

            // Collects each id once. These ids decide which rows are returned at the end.
            if (resultId > 0L && exeResult && resultIds.All(i => i != resultId))
            {
                resultIds.Add(resultId);
            }
        }

        // The transaction is left uncommitted, so every insert and update in the batch is
        // discarded.
        if (!exeResult)
        {
            return new EntityFieldValueCollection();
        }

        transaction.Commit();

        var targetSiteId = 0L;
        // Finds the site to reindex. A theme value found below replaces the site-settings choice:
        // if both exist, the theme's site id wins.
        var siteSettingsValue = values.FirstOrDefault(item
            => item.EntityType == EntityType.SiteSettings && item.EntityId > 0L);
        if (siteSettingsValue is not null)
        {
            targetSiteId = siteSettingsValue.EntityId;
        }

        var themeSettingValue = values.FirstOrDefault(item => item.EntityType == EntityType.SiteTheme &&
                                                item.EntityId > 0L && item.CustomEntityId > 0L);
        if (themeSettingValue is not null)
        {
            // The theme value's EntityId is the theme id. Its SiteId comes from OSiteThemes.
            targetSiteId = await db.OSiteThemes.FullQuery("select siteId from OSiteThemes where Id = @themeId")
                .Params(new { themeId = themeSettingValue.EntityId }).ExecuteScalarAsync<long>();
        }

        var siteContentValue = values.FirstOrDefault(item => item.EntityType == EntityType.SiteContent &&
                                                item.EntityId > 0L &&
                                                (item.CustomEntityType == CustomEntityType.Page ||
                                                 item.CustomEntityType == CustomEntityType.Post));
        if (siteContentValue is not null)
        {
            OeCore.Instance.QueueJob<OSiteContent>(JobQueueType.ReindexElasticData, siteContentValue.EntityId);
        }

        if (targetSiteId > 0L)
        {
            OeCore.Instance.QueueJob<OSite>(JobQueueType.ReindexElasticData, targetSiteId);
        }

        // Rereads only the ids collected above, so the result reflects what was stored rather than
        // the input objects.
        var updatedValues =
            await db.EntityFieldValues.Query($"Id in ({string.Join(",", resultIds)})")
                .FetchAsync<EntityFieldValue, EntityFieldValueCollection>();

        // The first input value's EntityId is copied onto every result only when the input count
        // sharing that id equals the number of rows fetched. For example, 3 inputs for entity 7
        // and 3 fetched rows all get EntityId 7. If the counts differ, nothing is stamped.
        long entityId = values.FirstOrDefault()?.EntityId ?? 0L;
        if (updatedValues?.Count > 0)
        {
            if (values.Count(
                    item => item.EntityId == entityId) != updatedValues.Count)
            {
                entityId = 0L;
            }

            foreach (EntityFieldValue? updatedValue in updatedValues)
            {
                if (entityId > 0L)
                {
                    updatedValue.EntityId = entityId;
                }

                OeCore.Instance.QueueJob<EntityFieldValue>(JobQueueType.ReindexElasticData, updatedValue.Id);
            }
        }

        return updatedValues;
    }

    /// <summary>
    /// Pages through active values of one entity type, with optional filters. When skipCache is
    /// false it tries cached collections first, then Elasticsearch, and finally SQL.
    /// </summary>
    public static async Task<EntityFieldValueCollection> GetValuesAsync(int pageIndex,
        int pageSize, EntityType entityType, long accountId = 0L, long entityId = 0L,
        string? entityFieldAlias = null, long entityFieldId = 0L, long entityFieldGroupId = 0L,
        CustomEntityType customEntityType = CustomEntityType.None,
        bool? isFieldDefinitionValue = null, long customEntityId = 0L, bool skipCache = false)
    {
        // The cached shortcut applies only to unpaged, unfiltered requests with
        // isFieldDefinitionValue explicitly false. Leaving it null skips the cache.
        if (!skipCache
            && pageIndex <= 0 && pageSize <= 0L && entityFieldAlias.IsNullOrEmpty()
            && entityFieldId <= 0L && entityFieldGroupId <= 0L && isFieldDefinitionValue == false)
        {
            if (entityType == EntityType.SiteSettings && entityId > 0L && accountId <= 0L &&
                customEntityType == CustomEntityType.None)
            {
                var valuesCached =
                    await PlatformIndex.GetFromIndexAsync<EntityFieldValue, EntityFieldValueCollection>(
                        EntityFieldValueCollection.GetSiteSettingValuesIndex(entityId));
                // Any non-null collection is accepted, including an empty one, because a count is
                // never negative.
                if (valuesCached?.Count >= 0)
                {
                    return valuesCached;
                }
            }

            // Theme lookups need both ids. The index key takes customEntityId first and entityId
            // (the theme) second.
            if (entityType == EntityType.SiteTheme && entityId > 0L && customEntityId > 0L && accountId <= 0L &&
                customEntityType == CustomEntityType.None)
            {
                var valuesCached =
                    await PlatformIndex.GetFromIndexAsync<EntityFieldValue, EntityFieldValueCollection>(
                        EntityFieldValueCollection.GetThemeSettingValuesIndex(customEntityId, entityId));
                if (valuesCached?.Count >= 0)
                {
                    return valuesCached;
                }
            }

            if (entityType is EntityType.SiteContent && entityId > 0L && accountId <= 0L)
            {
                if (customEntityType is CustomEntityType.Page or CustomEntityType.Post)
                {
                    var valuesCached =
                        await PlatformIndex.GetFromIndexAsync<EntityFieldValue, EntityFieldValueCollection>(
                            EntityFieldValueCollection.GetSiteContentSettingValuesIndex(entityId));
                    if (valuesCached is not null)
                    {
                        return valuesCached;
                    }
                }
            }
        }

        using var db = new DbCentre();
        var query = "select v.* ";
        // Selects only the id and the ordering columns, so the first pass returns the page's ids
        // cheaply in the same order as the full query.
        var countQuery = "select v.id, v.status,v.IsFieldDefinitionValue, v.entityFieldGroupName, " +
                         "v.entityFieldSortOrder, v.entityFieldName ";
        var tailQuery = " from vw_EntityFieldValues v left outer join EntityFields f on f.Id=v.EntityFieldId ";
        var valueTableSuffix = EntityUtils.GetEntityAssociationTableSuffix(entityType,
            EntityAssociationTableSearchType.EntityFieldValueTable, customEntityType);
        var fieldTableSuffix = EntityUtils.GetEntityAssociationTableSuffix(entityType,
            EntityAssociationTableSearchType.EntityFieldTable, customEntityType);
        // Owner joins apply only when an association table exists. The matching filters further
        // down must use the same condition, because they refer to alias va.
        if (entityId > 0L && valueTableSuffix.IsNotNullOrEmpty())
        {
            if (customEntityId > 0L && entityType == EntityType.SiteTheme)
            {
                // For themes, the association row is matched on CustomEntityId as EntityId and on
                // entityId as SiteThemeId, which mirrors how CreateEntityValueAsync writes it.
                tailQuery += " left outer join EntityFieldValues" + valueTableSuffix +
                             " va on va.EntityFieldValueId = v.id and va.EntityId = @CustomEntityId and va.SiteThemeId = @entityId";
            }
            else
            {
                tailQuery += " left outer join EntityFieldValues" + valueTableSuffix +
                             " va on va.EntityFieldValueId = v.id and va.EntityId = @EntityId";
            }
        }

        if (customEntityId > 0L && fieldTableSuffix.IsNotNullOrEmpty())
        {
            tailQuery += " left outer join EntityFields" + fieldTableSuffix +
                         " vf on vf.EntityFieldId = f.Id and vf.EntityId = @customEntityId";
        }

        // Restricts the query to fields of the requested entity type and to active values, so
        // soft-deleted values never appear.
        tailQuery += " where f.FieldEntityType=@EntityType and v.Status=@ValueEntityStatus";
        if (isFieldDefinitionValue == false)
        {
            tailQuery += "  and v.IsFieldDefinitionValue = 0";
        }
        else if (isFieldDefinitionValue == true)
        {
            tailQuery += "  and v.IsFieldDefinitionValue = 1";
        }

        if (accountId > 0)
        {
            // With an account, fields that belong to no account are included alongside that
            // account's own fields.
            tailQuery += " and (f.AccountId is null or f.AccountId=@AccountId)";
        }

        if (entityFieldAlias.IsNotNullOrEmpty())
        {
            // Matches aliases by prefix. For example, "logo" finds "logo" and "logoDark".
            tailQuery += " and f.alias like @EntityFieldAlias+'%'";
        }

        if (entityFieldId > 0L)
        {
            tailQuery += " and f.id=@EntityFieldId";
        }

        if (entityFieldGroupId > 0L)
        {
            tailQuery += " and f.fieldGroupId=@EntityFieldGroupId";
        }

        if (entityId > 0L && valueTableSuffix.IsNotNullOrEmpty())
        {
            if (customEntityId > 0L && entityType == EntityType.SiteTheme)
            {
                tailQuery += " and va.EntityId = @customEntityId and va.SiteThemeId=@entityId";
            }
            else
            {
                tailQuery += " and va.entityId = @entityId";
            }
        }

        if (customEntityId > 0L && fieldTableSuffix.IsNotNullOrEmpty())
        {
            tailQuery += " and vf.entityId = @customEntityId";
        }

        var fullQuery = query + tailQuery;
        var countFullQuery = countQuery + tailQuery;
        var valueIds = await db.EntityFieldValues.FullQuery(countFullQuery).Params(new
            {
                EntityId = entityId, AccountId = accountId, EntityType = entityType,
                CustomEntityId = customEntityId, EntityFieldId = entityFieldId,
                EntityFieldAlias = entityFieldAlias, EntityFieldGroupId = entityFieldGroupId,
                ValueEntityStatus = EntityStatus.Active
            }).Paginated(pageIndex, pageSize, " entityFieldGroupName asc, entityFieldSortOrder asc, entityFieldName asc")
            .FetchAsync<BaseEntity, BaseEntityCollection<BaseEntity>>();

        // Elasticsearch is queried only for the ids on this page and only when the cache is
        // allowed.
        if (valueIds?.Count > 0 && !skipCache)
        {
            var esResult = OeCore.Instance.Elastic.Search<EntityFieldValue>(q => q
                .Index(PlatformIndex.FindDefaultSearchIndexName(typeof(EntityFieldValue))).From(0).Size(valueIds.Count)
                .Query(q1 => q1.Ids(qc =>
                    qc.Values(valueIds.Select(item => item.Id)))));
            // The search result is used only if it returned every id. Otherwise the code falls
            // back to the full SQL query.
            if (esResult.IsValid && esResult.Total == valueIds.Count)
            {
                var searchResourceOrdered = new EntityFieldValueCollection
                    { TotalRecordsCount = valueIds.TotalRecordsCount };
                // Puts the documents back into SQL order. Each document's position is the index of
                // its id in valueIds.
                var orderedResult = esResult.Documents.OrderBy(item => valueIds.IndexOf(
                    valueIds.First(v => v.Id == item.Id))).ToList();
                // Indexed documents take the requested entityId, matching the owner that the SQL
                // join filtered on.
                if (entityId > 0L)
                {
                    foreach (var item in orderedResult)
                    {
                        item.EntityId = entityId;
                    }
                }

                searchResourceOrdered.AddRange(orderedResult);
                return searchResourceOrdered;
            }
        }

        return await db.EntityFieldValues.FullQuery(fullQuery)
            .Params(new
            {
                EntityId = entityId, AccountId = accountId, EntityType = entityType,
                CustomEntityId = customEntityId, EntityFieldId = entityFieldId,
                EntityFieldAlias = entityFieldAlias, EntityFieldGroupId = entityFieldGroupId,
                ValueEntityStatus = EntityStatus.Active
            }).Paginated(pageIndex, pageSize,
                " entityFieldGroupName asc, entityFieldSortOrder asc, entityFieldName asc")
            .FetchAsync<EntityFieldValue, EntityFieldValueCollection>();
    }

    /// <summary>
    /// Soft-deletes by setting Status to Inactive instead of removing the row, so the value stays
    /// readable by id but leaves listings.
    /// </summary>
    public static async Task<bool> DeleteValueAsync(long valueId)
    {
        if (valueId <=0L)
        {
            return false;
        }

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        // The dictionary pairs the Status column with the EntityStatus parameter supplied in the
        // object below.
        var valueUpdation = await db.EntityFieldValues.Update(new Dictionary<string, string>()
            { { "Status", "EntityStatus" } }, "Id=@ValueId", new
        {
            EntityStatus = EntityStatus.Inactive,
            ValueId = valueId
        }).ExecuteAsync() > 0;
        
        if (!valueUpdation)
        {
            return false;
        }

        transaction.Commit();
        // Runs on a new DbCentre after the commit to load the row it needs for index removal and
        // reindex jobs.
        using var inDb = new DbCentre();
        var entityValue = await inDb.EntityFieldValues.Query("Id=@Id")
            .Params(new { Id = valueId }).FetchAsync<EntityFieldValue>();
        if (entityValue?.Id > 0L)
        {
            // The index removal is started and not awaited, so the method does not wait for it or
            // see its errors.
            _ = PlatformIndex.IndexDeleteAsync(entityValue);
            var regenerateSiteCacheSiteId = 0L;
            if (entityValue.EntityType == EntityType.SiteSettings)
            {
                if (entityValue.EntityId > 0L)
                {
                    regenerateSiteCacheSiteId = entityValue.EntityId;
                }
            }

            if (entityValue.EntityType == EntityType.SiteTheme && entityValue.EntityId > 0L &&
                entityValue.CustomEntityId > 0L)
            {
                // For theme values, the theme is looked up by CustomEntityId. Its SiteId becomes
                // the site to reindex and overrides any site-settings id.
                var theme = await OSiteThemeCommand.GetThemeAsync(entityValue.CustomEntityId);
                if (theme?.Id == entityValue.CustomEntityId)
                {
                    regenerateSiteCacheSiteId = theme.SiteId;
                }
            }

            if (regenerateSiteCacheSiteId > 0L)
            {
                OeCore.Instance.QueueJob<OSite>(JobQueueType.ReindexElasticData, regenerateSiteCacheSiteId);
            }

            if (entityValue.EntityType is EntityType.SiteContent && entityValue.EntityId > 0L)
            {
                if (entityValue.CustomEntityType is CustomEntityType.Page or CustomEntityType.Post)
                {
                    OeCore.Instance.QueueJob<OSiteContent>(JobQueueType.ReindexElasticData,
                        entityValue.EntityId);
                }
            }
        }

        // Returns true once the status change is committed, whatever happens with the follow-up
        // index work.
        return true;
    }
}
