/*
 * Handles an account's shipping rate groups: create, fetch, paged list, soft delete and update.
 * When the saved group is marked default, create clears isDefault on all the account's groups
 * before inserting, and update clears it on every other group afterwards. Delete leaves default
 * groups untouched. Each writer commits only after its main statement succeeds, and early returns
 * leave the transaction uncommitted until it is disposed in finally.
 */
using System.Threading.Tasks;
using TorroZo.Common.Shipping;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Shippings;

public class ShippingRateGroupCommand
{
    public static async Task<ShippingRateGroup> CreateShippingRateGroupAsync(ShippingRateGroup rateGroup)
    {
        // Requires a positive AccountId and a non-empty Name. Status is always set to Active.
        if (!(rateGroup?.AccountId > 0) || !rateGroup.Name.IsNotNullOrEmpty()) return null;
        rateGroup.Status = EntityStatus.Active;
        using var db = new DbCentre();
        var trans = await db.GetDbTransactionAsync();
        try
        {
            // The flags are cleared inside the transaction, so the clearing is only committed
            // together with a successful insert.
            if (rateGroup.IsDefault)
            {
                await db.ExecuteAsync(
                    db.ShippingRateGroups.FullQuery("Update ShippingRateGroups set isDefault = 0 where accountId = @accountId")
                        .Params(new
                        {
                            accountId = rateGroup.AccountId
                        }));
            }

            var groupId = await db.ExecuteInsertAsync(
                db.ShippingRateGroups.Insert(rateGroup, grabKey: true));
            if (groupId <= 0) return null;
            trans.Commit();
            return await GetShippingRateGroupAsync(groupId);
        }
        finally
        {
            trans?.Dispose();
        }
    }

    /// <summary>
    /// Applies no status filter, so it also returns groups that have been soft-deleted.
    /// </summary>
    private static async Task<ShippingRateGroup> GetShippingRateGroupAsync(long groupId)
    {
        if (groupId <= 0) return null;
        using var db = new DbCentre();
        return await db.ShippingRateGroups
                       .Query("Id = @groupId")
                       .Params(new
                        {
                            groupId
                        })
                       .FetchAsync<ShippingRateGroup>();
    }

    public static async Task<ShippingRateGroupCollection> GetShippingRateGroupsAsync(int pageIndex, int pageSize, long accountId)
    {
        // Negative paging values or a non-positive account return an empty collection. Only rows
        // with status 10 are listed.
        if (pageIndex < 0 || pageSize < 0 || accountId <= 0) return new ShippingRateGroupCollection();
        using var db = new DbCentre();
        return await db.ShippingRateGroups
                       .Query("accountId = @accountId and status = 10")
                       .Params(new
                        {
                            accountId
                        })
                       .Paginated(pageIndex: pageIndex, pageSize: pageSize, "Id asc")
                       .FetchAsync<ShippingRateGroup, ShippingRateGroupCollection>();
    }

    public static async Task<bool> DeleteShippingRateGroupAsync(long accountId, long shippingRateGroupId)
    {
        if (accountId <= 0 || shippingRateGroupId <= 0) return false;
        using var db = new DbCentre();
        var trans = await db.GetDbTransactionAsync();
        try
        {
            // The default group never matches, so deleting it changes 0 rows and returns false.
            var updateCount = await db.ExecuteAsync(
                db.ShippingRateGroups.FullQuery("Update ShippingRateGroups set status = 20 where id=@shippingRateGroupId and accountId=@accountId and isDefault=0")
                    .Params(new
                    {
                        shippingRateGroupId,
                        accountId
                    }));
            if (updateCount <= 0) return false;
            trans.Commit();
            return true;
        }
        finally
        {
            trans?.Dispose();
        }
    }

    public static async Task<ShippingRateGroup> UpdateShippingRateGroupAsync(ShippingRateGroup group)
    {
        if (!(group?.Id > 0) || group.AccountId <= 0) return null;
        using var db = new DbCentre();
        var trans = await db.GetDbTransactionAsync();
        try
        {
            var okay = await db.ExecuteAsync(
                db.ShippingRateGroups.Update(group, "Id = @Id and AccountId = @AccountId"));
            if (okay <= 0) return null;
            // Clearing runs only when the saved group is default. Saving with IsDefault false
            // changes no other group, which can leave the account with no default.
            if (group.IsDefault)
                await db.ExecuteAsync(
                    db.ShippingRateGroups.FullQuery("Update ShippingRateGroups set isDefault = 0 where accountId = @accountId and Id<>@Id")
                        .Params(new
                        {
                            accountId = group.AccountId,
                            Id = group.Id
                        }));
            trans.Commit();
            return await GetShippingRateGroupAsync(group.Id);
        }
        finally
        {
            trans?.Dispose();
        }
    }
}
