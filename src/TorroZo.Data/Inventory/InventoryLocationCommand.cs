/*
 * Reads, creates, updates, re-statuses and deletes inventory locations. A location is stored as an
 * entity category plus an association row that holds its account and location code. Each method
 * opens its own DbCentre. Writes run inside a transaction on that connection and then reload the
 * location by id, so callers get the stored values. Invalid ids or a wrong entity type return an
 * empty collection, null or false before the database is touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common;
using TorroZo.Common.Entities;
using TorroZo.Common.Inventory;
using TorroZo.Data.Entities;
using TorroZo.Data.Inventory.Entities;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Inventory;

public class InventoryLocationCommand
{
    public static async Task<InventoryLocationCollection> GetInventoryLocationsAsync(int pageIndex, int pageSize
        , long accountId, string locationCode = null
        , long? parentLocationId = null, string nameKeywords = null
        , EntityStatus? entityStatus = null)
    {
        // A non-positive account yields an empty collection, so every query is scoped to one
        // account.
        if (accountId <= 0)
            return new InventoryLocationCollection();

        using (var db = new DbCentre())
        {
            var sqlCondition = " EntityId  = @AccountId";
            // ISNULL maps a NULL parentId to 0, so passing parentLocationId = 0 matches top-level
            // rows whose parentId is NULL or 0.
            if (parentLocationId is not null)
                sqlCondition += " and ISNULL(parentId,0)=@ParentId";
            // The keyword is bound as a parameter and wrapped in % on the SQL side, so "shelf"
            // matches any name containing it.
            if (nameKeywords.IsNotNullOrEmpty())
                sqlCondition += " and name like '%'+@NameKeywords+'%'";
            if (locationCode.IsNotNullOrEmpty())
                sqlCondition += " and locationCode = @locationCode";

            // Without an explicit status, only rows with status 10 or 30 are returned.
            if (entityStatus is not null)
                sqlCondition += "  and [status]=@EntityStatus";
            else
                sqlCondition += " and [status] in (10,30)";


            // Rows are ordered by sortOrder ascending and paged by pageIndex and pageSize.
            return await db.InventoryLocations.Query(sqlCondition)
                .Params(new
                {
                    AccountId = accountId,
                    locationCode, ParentId = parentLocationId,
                    nameKeywords, entityStatus
                })
                .Paginated(pageIndex, pageSize, "sortOrder asc")
                .FetchAsync<InventoryLocation, InventoryLocationCollection>();
        }
    }

    /// <summary>
    /// The location must have a positive AccountId, a positive EntityId and EntityType Account, or
    /// null is returned. Status is forced to Active unless enforceStatusActive is false.
    /// </summary>
    public static async Task<InventoryLocation> CreateInventoryLocationAsync(InventoryLocation location,
        bool enforceStatusActive = true)
    {
        //validate location
        if (!(location?.AccountId > 0)
            || location.EntityId <= 0
            || location.EntityType != EntityType.Account)
            return null;

        //enforce status as active if required
        if (enforceStatusActive)
            location.Status = EntityStatus.Active;

        using (var db = new DbCentre())
        {
            using(var transaction = await db.GetDbTransactionAsync())
            { 
                
                // The category row is written first on the same connection, because its new id
                // keys the association row.
                long newId = await EntityCategoryCommand.CreateNewCategoryInDbAsync(location, db);
                if (newId <= 0) return null;
                //update category/location association
                var newAssociation = new InventoryLocationAssociation()
                {
                    EntityCategoryId = newId,
                    EntityId = location.AccountId,
                    LocationCode = location.LocationCode
                };
            
                // The association is written with Update matched on account and new category id.
                // If no row is affected, null is returned without committing.
                if(await db.EntityCategoryInventoryLocationAssociation.Update(newAssociation,
                       "EntityId=@EntityId and EntityCategoryId=@EntityCategoryId")
                       .ExecuteAsync() <= 0)
                    return null;
            
                //return data from id 
                transaction.Commit();
                // The reload happens after the commit, so the read sees the committed location.
                return await GetInventoryLocationAsync(newId);
            }
        }
    }

    /// <summary>
    /// Unlike create, this also needs a positive Id, and the category update must report that same
    /// Id back.
    /// </summary>
    public static async Task<InventoryLocation> UpdateInventoryLocationAsync(InventoryLocation location)
    {
        //validate location
        if (!(location?.Id > 0)
            || location.AccountId <= 0
            || location.EntityId <= 0
            || location.EntityType != EntityType.Account)
            return null;


        using (var db = new DbCentre())
        {
            using(var transaction = await db.GetDbTransactionAsync())
            { 
                //update category table
                if (await EntityCategoryCommand.UpdateEntityCategoryAsync(location, db) != location.Id)
                    return null;

            
                //update category/location association
                var updateAssociation = new InventoryLocationAssociation()
                {
                    EntityCategoryId = location.Id,
                    EntityId = location.AccountId,
                    LocationCode = location.LocationCode
                };
                // The association row is matched on category id and account, and zero affected
                // rows aborts with null.
                if ((await db.EntityCategoryInventoryLocationAssociation.Update(updateAssociation,
                            "EntityCategoryId=@EntityCategoryId and EntityId=@EntityId").ExecuteAsync())
                    <= 0)
                    return null;
                transaction.Commit();
                return await GetInventoryLocationAsync(location.Id);
            }
        }
    }


    /// <summary>
    /// The dictionary maps the Status column to the EntityStatus parameter, so only the status
    /// changes. After the commit, the location is re-read so its parent's has-child flag can be
    /// refreshed. The method returns true once the status update commits, whatever that follow-up
    /// finds.
    /// </summary>
    public static async Task<bool> ChangeInventoryLocationStatus(long itemId, EntityStatus newStatus)
    {
        if (itemId <= 0)
            return false;


        using (var db = new DbCentre())
        {
            using(var transaction = await db.GetDbTransactionAsync())
            { 
                //update category table
                var statusQuery= db.EntityCategories.Update(new Dictionary<string, string> { { "Status", "EntityStatus" } }, " Id=@ItemId",
                    new { ItemId = itemId, EntityStatus = newStatus });
                if (await statusQuery.ExecuteAsync() <= 0)
                    return false;
                transaction.Commit();
                var updatedEntity = await db.InventoryLocations.Query("Id=@ItemId").Params(new { ItemId = itemId })
                    .FetchAsync<InventoryLocation>();

                if (updatedEntity?.Id > 0)
                {
                    // Only locations with a positive ParentId trigger the parent refresh.
                    if (updatedEntity.ParentId > 0)
                        //update old parent category
                        await EntityCategoryCommand.UpdateHasChildAsync(db, updatedEntity.ParentId);
                }

                return true;
            }
        }
    }


    /// <summary>
    /// Fetches a single location by id, or returns null for a non-positive id.
    /// </summary>
    public static async Task<InventoryLocation> GetInventoryLocationAsync(long itemId)
    {
        if (itemId <= 0)
            return null;

        using (var db = new DbCentre())
        {
            return await db.InventoryLocations.Query("Id=@Id").Params(new { Id = itemId })
                .FetchAsync<InventoryLocation>();
        }
    }


    /// <summary>
    /// Deletion is entirely handled by the generic category removal.
    /// </summary>
    public static Task<bool> DeleteInventoryLocationAsync(long categoryId)
    {
        return EntityCategoryCommand.DeleteEntityCategoryAsync(categoryId);
    }
}
