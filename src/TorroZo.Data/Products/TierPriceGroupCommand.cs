/*
 * Reads, creates, updates and soft-deletes the tier price groups of an account. Each write opens
 * its own DbCentre and transaction and commits only when the statement reports affected rows.
 * After a commit it rereads the group through GetGroupAsync on a fresh connection. Creating an
 * account's first active group also attaches that account's ungrouped tier prices to it. For this
 * step GetGroupsByAccountAsync runs on the creating connection, so the count includes the row just
 * inserted.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Products;

namespace TorroZo.Data.Products;

public class TierPriceGroupCommand
{
    public static async Task<TierPriceGroup?> GetGroupAsync(long groupId)
    {
        // Non-positive ids return null without touching the database.
        if (groupId <= 0)
        {
            return null;
        }

        using var db = new DbCentre();
        return await db.TierPriceGroups.Query(condition: "id=@GroupId")
            .Params(new { GroupId = groupId })
            .FetchAsync();
    }

    public static async Task<TierPriceGroupCollection?> GetGroupsByAccountAsync(long accountId,
        EntityStatus? status = EntityStatus.ACTIVE, DbCentre? existingDb = null)
    {
        // A non-positive account gives an empty collection rather than null.
        if (accountId <= 0)
        {
            return new TierPriceGroupCollection();
        }

        // This connection is opened even when existingDb is given, but it is queried only when
        // existingDb is null.
        using var db = new DbCentre();
        var filter = "accountId = @AccountId";
        // A null status drops the status filter, so groups of every status are returned; the
        // parameter is still bound with a default value.
        if (status.HasValue)
        {
            filter += " and status = @EntityStatus";
        }

        return await (existingDb ?? db).TierPriceGroups.Query(condition: filter)
            .Params(new { AccountId = accountId, EntityStatus = status ?? default })
            .FetchAsync<TierPriceGroupCollection>();
    }

    public static async Task<TierPriceGroup?> CreateGroupAsync(TierPriceGroup priceGroup)
    {
        // Only unsaved groups pass, meaning Id 0, a positive AccountId and a non-empty Name; a
        // null group fails the comparisons and ends in null. New groups are always stored as
        // ACTIVE.
        if (priceGroup?.Id == 0 && priceGroup?.AccountId > 0 && priceGroup?.Name.IsNotNullOrEmpty() == true)
        {
            priceGroup.Status = EntityStatus.ACTIVE;
            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            try
            {
                var groupId = await db.TierPriceGroups.Insert(priceGroup).ExecuteInsertAsync();
                if (groupId > 0)
                {
                    // set all tier prices with that account
                    // to same price group
                    var existingCount = (await GetGroupsByAccountAsync(priceGroup.AccountId, existingDb: db))
                        .TotalRecordsCount;
                    // A count of 1 means this is the account's only active group. For example, an
                    // account with no active groups gets its first one, the count is 1 and the
                    // backfill runs; a second group gives 2 and the backfill is skipped.
                    if (existingCount == 1)
                    {
                        const string query =
                            "select Id from TierPrices where productId in (SELECT [Id] FROM Products where AccountId=@AccountId and TierPriceGroupId is null)";
                        var tierPrices = await db.DbQuery<TierPriceGroup>()
                            .FullQuery(query)
                            .Params(new { priceGroup?.AccountId })
                            .FetchEnumerableAsync<TierPrice>();
                        if (tierPrices.Count > 0)
                        {
                            // The ids are inlined into the statement, so ids 4, 9 and 12 produce
                            // "where Id in (4,9,12)".
                            var tierPriceIds = string.Join(',', tierPrices.Select(p => p.Id).ToArray());
                            var upQuery = $"update TierPrices set TierPriceGroupId=@TierPriceGroupId where Id in ({tierPriceIds})";
                            await db.TierPrices.FullQuery(upQuery)
                                .Params(new { TierPriceGroupId = groupId })
                                .ExecuteAsync();
                        }
                    }

                    transaction.Commit();
                    return await GetGroupAsync(groupId);
                }

                // A non-positive insert id rolls back and returns null.
                transaction.Rollback();
            }
            catch (System.Exception e)
            {
                RestmeDb.Logger?.LogError(OeCore.Presets.LogEventIds.Database.InsertError, e, e.Message);
                transaction.Rollback();
            }
        }

        return null;
    }

    public static async Task<bool> DeleteGroupAsync(long groupId)
    {
        if (groupId <= 0)
        {
            return false;
        }

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        try
        {
            // Deleting is soft: the group's tier prices become INACTIVE and the group becomes
            // DELETED, both in one batch under the same transaction.
            var query =
                "update tierPrices set status=@PriceEntityStatus where tierPriceGroupId = @GroupId;";
            query += "update tierPriceGroups set status=@GroupEntityStatus where id=@GroupId ;";
            // Any positive affected-row count from the batch commits both updates.
            if (await db.ExecuteAsync(query, new
                    {
                        GroupEntityStatus = EntityStatus.DELETED,
                        PriceEntityStatus = EntityStatus.INACTIVE,
                        GroupId = groupId
                    }) > 0)
            {
                transaction.Commit();
                return true;
            }

            transaction.Rollback();
        }
        catch (Exception e)
        {
            RestmeDb.Logger?.LogError(OeCore.Presets.LogEventIds.Database.UpdateError, e, e.Message);
            transaction.Rollback();
        }

        return false;
    }

    public static async Task<TierPriceGroup?> UpdateGroupAsync(TierPriceGroup priceGroup)
    {
        // Updates require an existing id in addition to the same account and name checks as
        // creation.
        if (priceGroup?.Id > 0 && priceGroup?.AccountId > 0 && priceGroup?.Name.IsNotNullOrEmpty() == true)
        {
            // Forcing ACTIVE means that updating a group marked DELETED makes it active again.
            priceGroup.Status = EntityStatus.ACTIVE;
            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            try
            {
                var rc = await db.TierPriceGroups.Update(priceGroup, "Id=@Id").ExecuteAsync();
                if (rc > 0)
                {
                    transaction.Commit();
                    // The returned group is reread after the commit rather than echoing the input.
                    return await GetGroupAsync(priceGroup.Id);
                }

                transaction.Rollback();
            }
            catch (Exception e)
            {
                RestmeDb.Logger?.LogError(OeCore.Presets.LogEventIds.Database.UpdateError, e, e.Message);
                transaction.Rollback();
            }
        }

        return null;
    }
}
