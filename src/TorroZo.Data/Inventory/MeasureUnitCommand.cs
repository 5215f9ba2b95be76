using System;
using System.Threading.Tasks;
using TorroZo.Common;
using TorroZo.Common.Inventory;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Inventory;

/// <summary>
/// Measure-unit CRUD. Deletes are soft, writes log and roll back on exceptions, and single reads
/// are cached in PlatformIndex.
/// </summary>
public class MeasureUnitCommand
{
    
    #region -   
        #region --   region Create"s
        
        /// <summary>
        /// Create New Measure Unit
        /// </summary>
        /// <param name="unit">Name and Account Id must be proided at minimum else no data will be saved</param>
        public static async Task<MeasureUnit?> CreateUnitAsync(MeasureUnit? unit)
        {
            // validate 
            if (unit?.Id != 0 || unit?.AccountId <= 0 || unit.Name.IsNotNullOrEmpty() == false)
                return null;

            //enforce status
            unit.Status = EntityStatus.Active;

            // Reached only with Id 0, a positive AccountId and a non-empty Name; a null unit fails
            // the first test. Status is forced to Active.
            using (var db = new DbCentre())
            {
                using(var transaction=await db.GetDbTransactionAsync())
                {
                    try{
                        //insert and get new record id 
                        var newRecordId = await db.MeasureUnits.Insert(unit).ExecuteInsertAsync();
                        if (newRecordId <= 0) return null;
                        transaction.Commit();
                        // Skipping the cache returns the row as stored and re-indexes it.
                        return await GetUnitAsync(newRecordId, true);
                    }
                    catch(Exception ex){
                        //async logging

                        OeCore.LogError(OeCore.Presets.LogEventIds.Database.InsertError, ex, ex.Message);
                        // Exceptions are logged and rolled back; the caller receives null rather
                        // than the exception.
                        transaction.Rollback();
                    }
                }
            }
            return null;
        }

        #endregion

        #region -- region GetUnit"s

        /// <summary>
        /// will get and index the unit if found on cache 
        /// </summary>
        public static async Task<MeasureUnit?> GetUnitAsync(long unitId, bool skipCache = false)
        {
            //if we want to retrieve cached - cached request should send a positive unit id greater than 0
            if (unitId == 0)
                return null;

            //get from cache
            MeasureUnit? result = null;
            // Only 0 is rejected above. Negative ids still go through the cache and the database.
            result = skipCache ? null : await PlatformIndex.GetFromIndexAsync<MeasureUnit>(unitId);
            //return if data found
            if (result is not null)
                return result;

            //if not get from db
            using (var db = new DbCentre())
            {
                result = await db.MeasureUnits.Query("id = @UnitId").Params(new { UnitId = unitId }).FetchAsync<MeasureUnit>();
            }

            // The index write is not awaited; the unit is returned before indexing finishes.
            if (result is not null && result.Id > 0)
            {
                //index the data now
                ThreadUtils.RunInBackgroundAndForget(PlatformIndex.IndexItAsync(result));
            }

            return result;
        }


        #endregion

        #region -- region GetUnits

        /// <summary>
        /// by default will retrieve only active units for account.
        /// </summary>
        public static async Task<MeasureUnitCollection> GetUnitsAsync(int pageIndex
            , int pageSize
            , long accountId = 0
            , long unitGroupId = 0
            , string? unitName = null
            , EntityStatus status = EntityStatus.Active)
        {
            // accountId defaults to 0, but 0 yields an empty collection, so an account is always
            // required.
            if (accountId <= 0)
                return new MeasureUnitCollection();

            using (var db = new DbCentre())
            {
                // The status filter always applies; the default lists Active units only.
                string sqlCondition = " status = @Status  ";
                if (accountId > 0)
                    sqlCondition += " and accountId = @AccountId";

                //clause to retrieve unit within a group category
                if (unitGroupId > 0)
                    sqlCondition += " and (select count(UnitId) from MeasureUnitsInGroups where UnitGroupId=@UnitGroupId and UnitId=Id)>0 ";
                    
                //get units by name keyword
                if (unitName.IsNotNullOrEmpty())
                    sqlCondition += " and name like '%' + @UnitName + '%'";

                return await db.MeasureUnits.Query(sqlCondition)
                    .Params(new { Status = status, AccountId = accountId, UnitGroupId = unitGroupId, UnitName = unitName })
                    .Paginated(pageIndex, pageSize, "Name asc")
                    .FetchAsync<MeasureUnit, MeasureUnitCollection>();
            }
        }
        #endregion

        #region -- region Delete"s

        /// <summary>
        /// By Deafult, does not delete the unit but marks is as  deleted
        /// </summary>
        public static async Task<bool> DeleteUnitAsync(long unitId)
        {
            if (unitId > 0)
            {
                using (var db = new DbCentre())
                {
                    using(var transaction=await db.GetDbTransactionAsync())
                    {
                        try
                        {
                            // A soft delete sets status to Deleted. Zero matched rows rolls back
                            // explicitly and returns false.
                            if ((await db.ExecuteAsync("update MeasureUnits set status=@Status where Id=@Id",
                                    new { Status = EntityStatus.Deleted, Id = unitId })) > 0)
                            {
                                transaction.Commit();
                                // Reloading from the database and re-indexing lets cached reads
                                // see the Deleted status.
                                var cachedItem = await GetUnitAsync(unitId, true);
                                if (cachedItem is not null && cachedItem.Id == unitId)
                                    await PlatformIndex.IndexItAsync(cachedItem);
                                return true;
                            }
                            transaction.Rollback();
                        
                        }

                        catch (Exception ex)
                        {
                            //async logging
                            OeCore.LogError(OeCore.Presets.LogEventIds.Database.UpdateError, ex, ex.Message);
                            transaction.Rollback();
                        }
                    }
                }
            }

            return false;
        }
        #endregion

        #region -- region Update's

        /// <summary>
        /// will update the unit
        /// </summary>
        public static async Task<MeasureUnit> UpdateUnitAsync(MeasureUnit? unit)
        {
            // validate 
            if (!(unit?.Id > 0) || !(unit?.AccountId > 0))
                return null;

            //enforce active status
            unit.Status = EntityStatus.Active;

            // Needs a positive Id and AccountId. Status is reset to Active, so updating a Deleted
            // unit makes it Active again.
            using (var db = new DbCentre())
            {
                using(var transaction = await db.GetDbTransactionAsync())
                {
                    try{
                        //update  entity and get total records updated
                        if (
                            (await db.MeasureUnits.Update(unit, "id = @Id").AddParams(new { Id = unit.Id })
                                .ExecuteAsync()) > 0)
                        {
                            transaction.Commit();
                            return await GetUnitAsync(unit.Id, true);
                        }
                    }catch (Exception ex){
                        //async logging
                        OeCore.LogError(OeCore.Presets.LogEventIds.Database.UpdateError, ex, ex.Message);
                        transaction.Rollback();
                    }
                }
            }

            return null;
        }
        #endregion

        #endregion
}
