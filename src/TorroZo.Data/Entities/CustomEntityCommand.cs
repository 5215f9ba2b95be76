/*
 * Reads and writes custom entity rows through DbCentre: paged listing, create, single fetch,
 * update and soft delete. Creating an entity can also add a link to its owner in an association
 * table. That table's name ends with a suffix that EntityUtils derives from the entity type, and
 * the listing uses the same suffix to filter by owner. Create and update commit first and then
 * re-read the row through GetCustomEntityAsync, so the caller gets the stored values. Delete keeps
 * the row and sets its status to EntityStatus.Deactivated, while the listing returns only
 * EntityStatus.Active rows.
 */
using Dapper;
using TorroZo.Common.Entities;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Dapper.Common;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Entities
{
    public class CustomEntityCommand
    {
        /// <summary>
        /// Returns one page of active entities ordered by name, built from a where clause that
        /// grows with each filter. If there is neither a type nor a positive accountId, it returns
        /// an empty collection without querying, so a listing filtered by status alone is never
        /// run. Example: a type with a non-empty suffix, accountId 0 and ownerId 5 gives conditions
        /// on status, type and the owner subquery, but none on account.
        /// </summary>
        public static async Task<CustomEntityCollection> GetCustomEntitiesAsync(int pageIndex, int pageSize,
            CustomEntityType? customEntityType, long accountId, long ownerId)
        {
            if (customEntityType.HasValue || accountId > 0)
            {
                using (var db = new DbCentre())
                {
                    var whereClause = " status = @EntityStatus";
                    if (customEntityType != null)
                    {
                        whereClause += " and customEntityType=@CustomEntityType";
                        var associationSuffix = EntityUtils.GetEntityAssociationTableSuffix((CustomEntityType)customEntityType);
                        // The owner filter is added only when the type has an association suffix
                        // and ownerId is positive; otherwise the owner is ignored.
                        if (associationSuffix.IsNotNullOrEmpty() && ownerId > 0)
                        {
                            whereClause +=
                                $" and id in (Select CustomEntityId from Entities_CustomEntities{associationSuffix} Where OwnerId=@OwnerId)";
                        }
                    }

                    if (accountId > 0)
                    {
                        whereClause += " and accountId = @AccountId";
                    }

                    // All four values are bound on every call, even when the clause leaves some of
                    // them out.
                    return await db.CustomEntities.Query(whereClause)
                        .Params(new { EntityStatus = EntityStatus.Active, customEntityType, accountId, ownerId })
                        .Paginated(pageIndex, pageSize, " name asc ")
                        .FetchAsync<CustomEntity, CustomEntityCollection>();
                }
            }

            return new CustomEntityCollection();
        }

        /// <summary>
        /// Requires a positive AccountId and a non-empty Name, otherwise returns null. When
        /// existingDb is given, both inserts and the final read run on it and no transaction is
        /// opened here. Otherwise a local transaction is opened, and Commit is called once, only
        /// after both inserts succeed.
        /// </summary>
        public static async Task<CustomEntity?> CreateCustomEntityAsync(CustomEntity? entity,
            DbCentre? existingDb = null)
        {
            if (entity?.AccountId > 0 &&
                entity.Name.IsNotNullOrEmpty())
            {
                // A valid CreatedOnUtc from the caller is kept; one that DateTimeUtils rejects is
                // replaced with the current UTC time.
                if (!DateTimeUtils.IsValidSqlDateTime(entity.CreatedOnUtc))
                {
                    entity.CreatedOnUtc = DateTime.UtcNow;
                }

                entity.UpdatedOnUtc = DateTime.UtcNow;
                using (var db = new DbCentre())
                {
                    using (var transaction = existingDb == null ? await db.GetDbTransactionAsync() : null)
                    {
                        // The key returned here is checked next: zero or less means no usable id,
                        // and the method falls through to null.
                        var entityId = await (existingDb ?? db).CustomEntities.Insert(entity, grabKey: true)
                            .ExecuteInsertAsync();
                        if (entityId > 0)
                        {
                            var success = true;
                            var associationSuffix = EntityUtils.GetEntityAssociationTableSuffix(entity.CustomEntityType);
                            // Types with no association suffix need no link row, so success stays
                            // true. With a suffix, the link insert must affect at least one row.
                            if (associationSuffix.IsNotNullOrEmpty())
                            {
                                success = await (existingDb ??
                                                 db).CustomEntities.FullQuery(
                                        $"Insert into Entities_CustomEntities{associationSuffix}(CustomEntityId,OwnerId) values(@CustomEntityId,@OwnerId)")
                                    .Params(new { CustomEntityId = entityId, entity.OwnerId })
                                    .ExecuteAsync() > 0;
                            }

                            // If the link insert failed, Commit is skipped and null is returned.
                            if (success)
                            {
                                transaction?.Commit();
                                // The re-read uses existingDb when one was given, so it runs on
                                // the same connection that did the insert.
                                return await GetCustomEntityAsync(entityId, existingDb);
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches on Id only, so deactivated rows are returned too. An id of zero or less returns
        /// null without a query.
        /// </summary>
        public static async Task<CustomEntity?> GetCustomEntityAsync(long customEntityId,
            DbCentre? existingDb = null)
        {
            if (customEntityId > 0)
            {
                using (var db = new DbCentre())
                {
                    return await (existingDb ?? db).CustomEntities.Query("Id = @Id")
                        .Params(new { Id = customEntityId })
                        .FetchAsync();
                }
            }

            return null;
        }

        /// <summary>
        /// Requires positive Id and AccountId and a non-empty Name. UpdatedOnUtc is stamped before
        /// the write. If no row is affected, Commit is skipped and null is returned.
        /// </summary>
        public static async Task<CustomEntity?> UpdateCustomEntityAsync(CustomEntity? entity)
        {
            if (entity?.Id > 0 &&
                entity.AccountId > 0 &&
                entity.Name.IsNotNullOrEmpty())
            {
                entity.UpdatedOnUtc = DateTime.UtcNow;
                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        var affected = await db.CustomEntities.Update(entity, "Id = @Id", null,
                                new[] { "CreatedOnUtc" })
                            .ExecuteAsync();
                        if (affected > 0)
                        {
                            transaction.Commit();
                            return await GetCustomEntityAsync(entity.Id);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Soft delete: the dictionary maps the columns status and UpdatedOnUtc to parameter names,
        /// and only those two columns are written. Returns true only when a row with that id was
        /// changed.
        /// </summary>
        public static async Task<bool> DeleteCustomEntityAsync(long entityId)
        {
            if (entityId > 0)
            {
                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        var query = db.CustomEntities
                            .Update(
                                new Dictionary<string, string>
                                {
                                    { "status", "EntityStatus" },
                                    { "UpdatedOnUtc", "UpdatedOnUtc" }
                                },
                                condition: "Id=@EntityId",
                                new
                                {
                                    EntityStatus = EntityStatus.Deactivated,
                                    EntityId = entityId,
                                    UpdatedOnUtc = DateTime.UtcNow
                                }
                            );
                        if (await query.ExecuteAsync() > 0)
                        {
                            transaction.Commit();
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
