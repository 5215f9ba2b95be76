/*
 * Manages a product's measure units in MeasureUnitsInProducts: adding them, changing them, reading
 * one, paging through them, removing them and switching which one is the base. Each write method
 * opens its own DbCentre and transaction, runs a guard query, then the write, and commits only
 * when rows were affected. Create and update log rule violations (TorroZoDbException) and rethrow
 * them. Delete and switch log them and return false or null instead. Any other exception is
 * logged, rolled back and turned into a null or false result.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Inventory;
using TorroZo.Common.Products;
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;
using static TorroZo.OeCore.Presets;

namespace TorroZo.Data.Inventory;

public class ProductMeasureUnitCommand
{
    /// <summary>
    /// Returns null at once for non-positive ids. A base unit is refused if the product already has
    /// any base row. A non-base unit is refused if this product/unit pair is already linked. On
    /// success it returns the fresh row from GetUnitAsync.
    /// </summary>
    public static async Task<ProductMeasureUnit?> CreateUnitAsync(long productId, long measureUnitId,
        decimal volumeToBaseUnit,
        bool isBaseUnit)
    {
        if (productId <= 0 || measureUnitId <= 0)
        {
            return null;
        }

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        try
        {
            if (isBaseUnit)
            {
                // ISNULL(max(...),0) turns "no base row" into 0, so any positive value means
                // another unit already holds the base flag, e.g. an existing base unit 7 gives 7
                // and the insert is refused.
                var baseUnitMarked = await  db.ExecuteScalarAsync<long>
                    (@"select ISNULL(max(measureUnitId),0) from MeasureUnitsInProducts where productId=@ProductId and IsBaseUnit=1", 
                        new { ProductId = productId});
                if (baseUnitMarked > 0)
                {
                    throw new TorroZoDbException("A measure unit is already marked as base unit.",
                        LogEventIds.General.BusinessLogicCustomErrorId, LogEventIds.General.BusinessLogicCustomErrorName);
                }
            }
            else
            {
                // The query selects the unit id itself, so the pair only counts as linked when the
                // returned value equals measureUnitId.
                var productUnitExists =
                    await db.ExecuteScalarAsync<long>(@"select measureUnitId from MeasureUnitsInProducts
                                                        where productId=@ProductId and MeasureUnitId=@MeasureUnitId",
                        new { ProductId = productId, MeasureUnitId = measureUnitId });
                if (productUnitExists == measureUnitId)
                {
                    throw new TorroZoDbException("Measure unit already exists for the product.",
                        LogEventIds.General.BusinessLogicCustomErrorId, LogEventIds.General.BusinessLogicCustomErrorName);
                }
            }
            
            var data = new MeasureUnitInProduct()
            {
                IsBaseUnit = isBaseUnit,
                MeasureUnitId = measureUnitId,
                ProductId = productId,
                VolumeToBaseUnit = volumeToBaseUnit
            };
            // The insert returns an affected-row count. With zero rows nothing is committed and
            // the method falls through to return null.
            var result = await db.MeasureUnitsInProducts.Insert(data).ExecuteAsync();
            if (result > 0)
            {
                transaction.Commit();
                // The product job is queued only after the commit, so the queued work runs against
                // the persisted unit.
                OeCore.Instance.QueueJob<Product>(JobQueueType.ProductOperation, productId);
                // GetUnitAsync opens its own DbCentre and receives measureUnitId as its unit id,
                // so the returned row is read outside this transaction.
                return await GetUnitAsync(productId, measureUnitId);
            }
        }
        catch (TorroZoDbException dbex)
        {
            // Rule violations are logged as logic conflicts and rethrown, so the caller receives
            // the rule message rather than null.
            OeCore.LogError(LogEventIds.Database.LogicConflicts, dbex, dbex.Message);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged under the insert error id and rolled back, and the
            // method returns null.
            OeCore.LogError(LogEventIds.Database.InsertError, ex, ex.Message);
            transaction.Rollback();
        }

        return null;
    }

    /// <summary>
    /// Mirrors CreateUnitAsync, but the checks are inverted for an existing row. Setting the base
    /// flag is refused only when a different unit is already base. Clearing it requires that the
    /// pair already exists.
    /// </summary>
    public static async Task<ProductMeasureUnit?> UpdateUnitAsync(long productId, long measureUnitId, decimal volumeToBaseUnit,
        bool isBaseUnit)
    {
        if (productId <= 0 || measureUnitId <= 0)
        {
            return null;
        }

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        try
        {
            if (isBaseUnit)
            {
                // Excluding the unit being updated lets the current base unit be saved again as
                // base without tripping its own flag.
                var baseUnitMarked = await  db.ExecuteScalarAsync<long>
                    (@"select ISNULL(max(measureUnitId),0) from MeasureUnitsInProducts where productId=@ProductId and measureUnitId <> @MeasureUnitId and IsBaseUnit=1", 
                        new { ProductId = productId, MeasureUnitId = measureUnitId});
                if (baseUnitMarked > 0)
                {
                    throw new TorroZoDbException("A measure unit is already marked as base unit.",
                        LogEventIds.General.BusinessLogicCustomErrorId, LogEventIds.General.BusinessLogicCustomErrorName);
                }
            }
            else
            {
                var productUnitExists =
                    await db.ExecuteScalarAsync<long>(@"select measureUnitId from MeasureUnitsInProducts
                                                        where productId=@ProductId and MeasureUnitId=@MeasureUnitId",
                        new { ProductId = productId, MeasureUnitId = measureUnitId });
                if (productUnitExists != measureUnitId)
                {
                    throw new TorroZoDbException("Measure unit does not exist.",
                        LogEventIds.General.BusinessLogicCustomErrorId, LogEventIds.General.BusinessLogicCustomErrorName);
                }
            }
            
            // The flag and the volume are both overwritten. The anonymous object's member names
            // supply the @isBaseUnit and @volumeToBaseUnit parameters.
            var result = await db.MeasureUnitsInProducts.FullQuery<MeasureUnitInProduct>
                (@"update MeasureUnitsInProducts set isBaseUnit=@isBaseUnit, volumeToBaseUnit=@volumeToBaseUnit
                     where productId=@ProductId and MeasureUnitId=@MeasureUnitId")
                .Params(new { isBaseUnit , MeasureUnitId = measureUnitId, ProductId = productId, volumeToBaseUnit})
                .ExecuteAsync();
            // Zero updated rows leaves the transaction uncommitted, and the method returns null.
            if (result > 0)
            {
                transaction.Commit();
                return await GetUnitAsync(productId, measureUnitId);
            }
        }
        catch (TorroZoDbException dbex)
        {
            OeCore.LogError(LogEventIds.Database.LogicConflicts, dbex, dbex.Message);
            throw;
        }
        catch (Exception ex)
        {
            OeCore.LogError(LogEventIds.Database.InsertError, ex, ex.Message);
            transaction.Rollback();
        }

        return null;
    }

    /// <summary>
    /// Returns null for non-positive ids. Otherwise it fetches the single row matching both the row
    /// id and the product, mapped to ProductMeasureUnit.
    /// </summary>
    public static async Task<ProductMeasureUnit?> GetUnitAsync(long productId, long unitId)
    {
        if (unitId <= 0 || productId <= 0)
        {
            return null;
        }

        using var db = new DbCentre();
        return await db.MeasureUnitsInProducts
            .Query<ProductMeasureUnit, MeasureUnitInProduct>("id = @UnitId and productId = @ProductId")
            .Params(new { UnitId = unitId, ProductId = productId })
            .FetchAsync();
    }

    /// <summary>
    /// An empty collection is returned for a non-positive productId. Otherwise a where clause is
    /// built from status and product, plus whichever optional filters carry a value.
    /// </summary>
    public static async Task<ProductMeasureUnitCollection> GetUnitsAsync(int pageIndex, int pageSize, long productId, long accountId = 0,
        long unitGroupId = 0, string? unitName = null, EntityStatus status = EntityStatus.Active)
    {
        if (productId <= 0)
        {
            return new ProductMeasureUnitCollection();
        }

        using var db = new DbCentre();
        // Status is filtered every time; its default is Active.
        var whereClause = " status = @Status";
        if (productId > 0)
        {
            whereClause += " and productId = @ProductId";
        }

        if (accountId > 0)
        {
            whereClause += " and accountId = @AccountId";
        }

        if (unitGroupId > 0)
        {
            // The subquery keeps only units with at least one MeasureUnitsInGroups row for the
            // requested group.
            whereClause += " and (select count(UnitId) from MeasureUnitsInGroups where UnitGroupId=@UnitGroupId and UnitId=Id)>0 ";
        }

        if (unitName.IsNotNullOrEmpty())
        {
            // The name stays a parameter, with the % wildcards added in SQL. For example "kg"
            // matches any name containing kg.
            whereClause += " and name like '%' + @UnitName + '%'";
        }

        // All parameters are always supplied, and clauses that are not used simply ignore them.
        // The sort puts non-base units (0) before the base unit (1), largest volume first: box 12,
        // pack 6, then base piece 1.
        return await db.MeasureUnitsInProducts.Query<ProductMeasureUnit, MeasureUnitInProduct>(whereClause)
            .Params(new { UnitName = unitName, Status = status, UnitGroupId = unitGroupId, AccountId = accountId,
                ProductId = productId})
            .Paginated(pageIndex, pageSize, " isBaseUnit asc, volumeToBaseUnit desc")
            .FetchAsync<ProductMeasureUnit, ProductMeasureUnitCollection>();
    }

    /// <summary>
    /// Returns true only when a non-base unit that is not the product's default stock unit is
    /// deleted. Every refusal or error yields false.
    /// </summary>
    public static async Task<bool> DeleteUnitAsync(long productId, long unitId)
    {
        if (unitId <= 0 || productId <= 0)
        {
            return false;
        }

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        try
        {
            // The guard returns the unit id only when the link exists, is not base, and differs
            // from Products.defaultStockMeasureUnitId. Otherwise it returns 0.
            var isBaseUnitOrDefaultStockUnit = await db.ExecuteScalarAsync<long>(
                @"select ISNULL(max(measureUnitId),0) from MeasureUnitsInProducts where measureUnitId=@UnitId and productId=@ProductId
                          and (IsBaseUnit=0 and (select defaultStockMeasureUnitId from Products where id=@ProductId)<>@UnitId)",
                new { UnitId = unitId, ProductId = productId });
            RestmeDb.Logger?.LogDebug($"delete measure unit check: returned value => {isBaseUnitOrDefaultStockUnit}" +
                                      $"  ==> unitId to be deleted {unitId}");
            if (isBaseUnitOrDefaultStockUnit == unitId)
            {
                // The delete repeats IsBaseUnit=0, so a base row cannot be removed by this
                // statement.
                var result = await db.ExecuteAsync(
                    @"delete from MeasureUnitsInProducts where measureUnitId=@UnitId and productId=@ProductId and IsBaseUnit=0",
                    new { UnitId = unitId, ProductId = productId });
                if (result > 0)
                {
                    transaction.Commit();
                    return true;
                }
                // The guard passed but no row was deleted, so the transaction is rolled back and
                // false is returned.
                transaction.Rollback();
                return false;
            }

            // This exception is caught by the method's own catch below, so callers only ever see
            // false.
            throw new TorroZoDbException("Cannot delete the requested product measurement - check if it is a base measure unit or associated as default measure unit of the product.",
                LogEventIds.General.BusinessLogicCustomErrorId, LogEventIds.General.BusinessLogicCustomErrorName);
        }
        catch (Exception ex)
        {
            OeCore.LogError(LogEventIds.Database.GeneralError, ex, ex.Message);
            transaction.Rollback();
            return false;
        }
    }

    /// <summary>
    /// Rebases all of the product's units onto newBaseUnitId and returns that unit's refreshed row.
    /// It returns null on any failure.
    /// </summary>
    public static async Task<ProductMeasureUnit?> SwitchBaseMeasureUnit(long productId, long newBaseUnitId)
    {
        if (productId <= 0 || newBaseUnitId <= 0)
        {
            return null;
        }

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        try
        {
            // The new base is looked up by row id within the product, so its current
            // VolumeToBaseUnit can be used as the divisor.
            var productBaseUnit = await db.MeasureUnitsInProducts
                .Query<ProductMeasureUnit, MeasureUnitInProduct>("productId=@ProductId and id=@MeasureUnitId")
                .Params(new { ProductId = productId, MeasureUnitId = newBaseUnitId})
                .FetchAsync();
            if (productBaseUnit != null && productBaseUnit.Id == newBaseUnitId)
            {
                var unitVolume = productBaseUnit.VolumeToBaseUnit;
                // Every unit's volume is divided by the new base's volume, and the base flag is
                // set wherever the quotient is 1. For example piece 1, pack 6, box 12 switched to
                // pack (6) becomes piece 1/6, pack 1, box 2. A zero volume makes the division fail
                // and ends in the general catch.
                var result = await db.ExecuteAsync(
                    @"update MeasureUnitsInProducts set VolumeToBaseUnit = VolumeToBaseUnit/@VolumeToBaseUnit, IsBaseUnit = IIF(VolumeToBaseUnit/@VolumeToBaseUnit = 1, 1,0) where ProductId=@ProductId",
                    new { ProductId = productId, VolumeToBaseUnit = unitVolume });
                if (result > 0)
                {
                    // The row is read again inside the same transaction to confirm it before
                    // committing.
                    productBaseUnit = await db.MeasureUnitsInProducts
                        .Query<ProductMeasureUnit, MeasureUnitInProduct>("productId=@ProductId and id=@MeasureUnitId")
                        .Params(new { ProductId = productId, MeasureUnitId = newBaseUnitId})
                        .FetchAsync();
                    if (productBaseUnit != null && productBaseUnit.Id == newBaseUnitId &&
                        productBaseUnit?.ProductId == productId)
                    {
                        transaction.Commit();
                        return productBaseUnit;
                    }
                    // If the confirming read fails the rescale is rolled back. Zero updated rows
                    // also lead to null, without a commit.
                    transaction.Rollback();
                }
                return null;
            }
            throw new TorroZoDbException("The new base unit does not exist.",
                LogEventIds.General.BusinessLogicCustomErrorId, LogEventIds.General.BusinessLogicCustomErrorName);
        }
        catch (TorroZoDbException dbex)
        {
            // Unlike create and update, a missing unit is logged, rolled back and reported as null
            // rather than rethrown.
            OeCore.LogError(LogEventIds.Database.LogicConflicts, dbex, dbex.Message);
            transaction.Rollback();
        }
        catch (Exception ex)
        {
            OeCore.LogError(LogEventIds.Database.GeneralError, ex, ex.Message);
            transaction.Rollback();
        }
        return null;
    }
}
