/*
 * Creates, updates, soft-deletes and lists entity field group rows through DbCentre. Create and
 * update both set the group to Active and run the entity-type check before any database work. They
 * then write inside a transaction and return the row as re-read after commit, or null. Creation
 * can also add a link row to an association table whose name suffix comes from EntityUtils.
 * Deletion marks the group Deleted and detaches its fields in one transaction, while listing
 * builds a filtered where clause and pages the result by sortOrder, then name.
 */
using TorroZo.Common.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Entities;

public class EntityFieldGroupCommand
{
    /// <summary>
    /// Enforces per-type account rules and may rewrite AccountId, so callers must run it before
    /// persisting. ClientType always passes. SupportRequest and FtpServer need a positive AccountId
    /// or a TorroZoSecurityException is thrown. Any other type, and a null group, match no case and
    /// pass unchanged.
    /// </summary>
    private static void EntityTypeCheck(EntityFieldGroup fieldGroup)
    {
        switch (fieldGroup?.EntityType)
        {
            case EntityType.ClientType:
                break;
            case EntityType.WebsiteSettings:
                // Only AccountId exactly 1 is accepted here and it is stored as 0; for example
                // AccountId 5 reaches the throw below.
                if (fieldGroup.AccountId == 1)
                {
                    fieldGroup.AccountId = 0;
                    break;
                }

                throw new TorroZoSecurityException("Website settings are not configurable by end users.");
            case EntityType.SupportRequest:
            case EntityType.FtpServer:
                if (fieldGroup.AccountId > 0)
                {
                    break;
                }

                throw new TorroZoSecurityException("Invalid TorroZo account");
        }
    }

    /// <summary>
    /// Returns the new id, or 0 when the group or its link row could not be written, so the caller
    /// knows to roll back. With a null db nothing runs and 0 is returned.
    /// </summary>
    private static async Task<Int64> CreateEntityFieldGroupAsync(EntityFieldGroup fieldGroup, DbCentre db)
    {
        long newId = 0;
        bool canContinue = true;
        if (db is not null)
        {
            newId = await db.EntityFieldGroups.Insert(fieldGroup).ExecuteInsertAsync();
            canContinue = newId > 0;
            // A link row is written only for a positive EntityId; an empty suffix skips the link
            // and the inserted id is still returned.
            if (canContinue && fieldGroup.EntityId > 0)
            {
                string entityAssociationTableSuffix =
                    EntityUtils.GetEntityAssociationTableSuffix(fieldGroup.EntityType, EntityAssociationTableSearchType.EntityFieldGroupTable);
                if (entityAssociationTableSuffix.IsNotNullOrEmpty())
                {
                    // The table name is built by string interpolation with the suffix, while the
                    // two values go in as parameters.
                    canContinue = await db.EntityFieldGroups.FullQuery(
                            $"Insert Into EntityFieldGroups{entityAssociationTableSuffix}(EntityId, EntityFieldGroupId) values(@EntityId, @EntityFieldGroupId)")
                        .Params(new { fieldGroup.EntityId, EntityFieldGroupId = newId })
                        .ExecuteInsertAsync() > 0;
                }
            }
        }

        return canContinue ? newId : 0;
    }

    /// <summary>
    /// Needs a non-null group with a non-empty name, otherwise null; a failed entity-type check
    /// throws before any connection opens.
    /// </summary>
    public static async Task<EntityFieldGroup> CreateGroupAsync(EntityFieldGroup fieldGroup)
    {
        if (fieldGroup is not null && fieldGroup.Name.IsNotNullOrEmpty())
        {
            fieldGroup.Status = EntityStatus.Active;
            EntityTypeCheck(fieldGroup);
            using (var db = new DbCentre())
            {
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    var groupId = await CreateEntityFieldGroupAsync(fieldGroup, db);
                    if (groupId > 0)
                    {
                        transaction.Commit();
                        // The re-read runs after commit without passing db, so GetGroupAsync opens
                        // its own connection and sees committed data.
                        return await GetGroupAsync(groupId);
                    }

                    transaction.Rollback();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null for ids of zero or below. A new DbCentre is created either way, but the query
    /// runs on existingDb when one is supplied.
    /// </summary>
    public static async Task<EntityFieldGroup> GetGroupAsync(long groupId, DbCentre existingDb = null)
    {
        if (groupId > 0)
        {
            using (var db = new DbCentre())
            {
                return await (existingDb ?? db).EntityFieldGroups.Query("Id=@GroupId").Params(new { GroupId = groupId })
                    .FetchAsync();
            }
        }

        return null;
    }

    /// <summary>
    /// Needs a positive Id and a name; Status is forced to Active, so an update also revives a
    /// deleted group.
    /// </summary>
    public static async Task<EntityFieldGroup> UpdateGroupAsync(EntityFieldGroup fieldGroup)
    {
        if (fieldGroup?.Id > 0 && fieldGroup.Name.IsNotNullOrEmpty())
        {
            fieldGroup.Status = EntityStatus.Active;
            EntityTypeCheck(fieldGroup);
            using (var db = new DbCentre())
            {
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    var updated = await db.EntityFieldGroups.Update(fieldGroup, "Id=@Id").ExecuteAsync();
                    // When no row matches the Id, nothing is committed and null is returned.
                    if (updated > 0)
                    {
                        transaction.Commit();
                        // This re-read passes db, so it runs on the same connection that just
                        // committed.
                        return await GetGroupAsync(fieldGroup.Id, db);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Deletes the entity related field group.
    /// </summary>
    /// <param name="groupId">The group identifier.</param>
    /// <returns>System.Boolean.</returns>
    public static async Task<Boolean> DeleteGroupAsync(Int64 groupId)
    {
        if (groupId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    // The delete is soft: the row stays with its status set to Deleted, and it
                    // drops out of GetGroupsAsync, which lists only Active groups.
                    var deleted = await db.ExecuteAsync(
                            "Update entityFieldGroups set status=@EntityStatus where id=@GroupId",
                            new
                            {
                                EntityStatus = EntityStatus.Deleted,
                                GroupId = groupId
                            }) >
                        0;
                    if (deleted)
                    {
                        // Compared with >= 0 so that a group with no attached fields still counts
                        // as deleted; only fields with status 10 are detached.
                        deleted = await db.ExecuteAsync(
                                "update entityfields set fieldGroupId = null where fieldGroupId=@GroupId and status=10",
                                new
                                {
                                    GroupId = groupId
                                })
                            >= 0;
                    }

                    // The transaction is committed only when both statements succeed; otherwise
                    // false is returned without a commit.
                    if (deleted)
                    {
                        transaction.Commit();
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public static async Task<EntityFieldGroupCollection> GetGroupsAsync(Int32 pageIndex,
        Int32 pageSize,
        EntityType entityType,
        Int64 accountId,
        Int64 entityId,
        CustomEntityType? customEntityType = null,
        Int64 customEntityOwnerId = 0)
    {
        using (var db = new DbCentre())
        {
            var whereClause = " EntityType=@EntityType and status=@EntityStatus";
            if (accountId > 0)
            {
                // Rows with a null accountId are included, so groups not tied to an account are
                // listed for every account.
                whereClause += " and (accountId = @AccountId or accountId is null)";
            }

            // The entity filter applies only when a suffix exists for the type; otherwise entityId
            // is ignored.
            if (entityId > 0)
            {
                var entityAssociationTableSuffix =
                    EntityUtils.GetEntityAssociationTableSuffix(entityType,
                        EntityAssociationTableSearchType.EntityFieldGroupTable, customEntityType ?? default);
                if (entityAssociationTableSuffix.IsNotNullOrEmpty())
                {
                    whereClause +=
                        $" and id in (select entityFieldGroupId from entityFieldGroups{entityAssociationTableSuffix} where EntityId=@EntityId)";
                }
            }

            if (customEntityType is not null)
            {
                whereClause += " and CustomEntityType=@CustomEntityType";
            }

            if (customEntityOwnerId > 0)
            {
                // Without a customEntityType the suffix is looked up for the enum default.
                var entityAssociationTableSuffix =
                    EntityUtils.GetEntityAssociationTableSuffix(customEntityType ?? default);
                if (entityAssociationTableSuffix.IsNotNullOrEmpty())
                {
                    whereClause +=
                        $" and CustomEntityId in (select customEntityId from Entities_CustomEntities{entityAssociationTableSuffix} where OwnerId=@OwnerId)";
                }
            }

            var orderBy = "sortOrder asc, name asc";


            // Every parameter is always supplied, including ones the built clause does not
            // reference; Paginated applies pageIndex and pageSize with the sortOrder, name
            // ordering.
            return await db.EntityFieldGroups.Query(whereClause)
                .Params(new
                {
                    EntityStatus = EntityStatus.Active, AccountId = accountId, EntityType = entityType,
                    EntityId = entityId, CustomEntityType = customEntityType, OwnerId = customEntityOwnerId
                })
                .Paginated(pageIndex, pageSize, orderBy)
                .FetchAsync<EntityFieldGroup, EntityFieldGroupCollection>();
        }
    }
}
