/*
 * Reads, creates, updates and consumes product stock rows and their operation logs through
 * DbCentre, and lists those logs with filters. Each write helper takes an optional existing
 * DbCentre. When one is given, the helper writes through it and leaves the commit to the caller;
 * otherwise it opens its own connection and transaction and commits on success.
 * OperateProductStockAsync runs the log insert and the stock update on one shared connection with
 * their indexing jobs switched off, and queues a versioning job after it commits.
 * ProductStockOutAsync draws a requested volume from a product's stocks, lowest id first, through
 * the caller's DbCentre. Along the way it converts units and splits a larger unit into base-unit
 * leftovers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TorroZo.Common;
using TorroZo.Common.Inventory;
using TorroZo.Common.Products;
using TorroZo.Common.Workflows;
using TorroZo.Data.Inventory.Entities;
using TorroZo.Data.Products;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Utils;
using Stripe;

namespace TorroZo.Data.Inventory;

public static class ProductStockCommand
{
    #region Inventory Location

    /// <summary>
    /// Returns one page of active, positive-volume stocks for an account, optionally narrowed to a
    /// product, a variant and a set of locations. TotalRecordsCount is the count after filtering
    /// and before paging, and a pageSize of 0 returns every match.
    /// </summary>
    public static async Task<ProductStockCollection> GetProductStocksAsync(int pageIndex, int pageSize,
        long accountId, long productId = 0, long productVariantId = 0,
        long[] inventoryLocationIds = null, bool skipCache = false)
    {
        // A negative page index returns an empty collection without touching the database.
        if (pageIndex < 0) return new ProductStockCollection();
        var result = new ProductStockCollection();
        using var db = new DbCentre();

        string query;
        ProductStockCollection dbResult;
        // Only account and product go into the SQL; the variant and location filters are applied
        // in memory after the fetch and the indexing.
        query = " accountId = @accountId ";
        if (productId > 0) query += " and productId = @productId";

        // Expands the requested locations to every descendant in the flattened category hierarchy,
        // so stock held in a sub-location matches a parent id. The ids are inlined into the SQL as
        // a comma-separated list, and with no ids requested the list stays empty.
        var childInventoryLocations = inventoryLocationIds?.Length > 0
            ? (await db.InventoryLocations
                  .FullQuery($"select id from vw_InventoryLocations where id in ({string.Join(",", inventoryLocationIds)}) or " +
                             $" id in (select id from vw_FlattenedEntityCategoryHierarchy where parentId in " +
                             $" ({string.Join(",", inventoryLocationIds)})  )")
                  .FetchEnumerableAsync<long>())?.ToList()
              ?? new List<long>()
            : new List<long>();

        dbResult = await db.ProductStock
            .Query(query, "id desc, inventoryLocationName asc")
            .Params(new { productId, accountId })
            .FetchAsync<ProductStock, ProductStockCollection>();
        // This holds whenever dbResult is non-null, including when it is empty; a null fetch
        // returns the initial empty collection.
        if (dbResult?.Count >= 0)
        {
            // The unfiltered fetch is indexed under an id derived from productId, before any
            // status, volume, variant or location filtering.
            await PlatformIndex.IndexItAsync(dbResult,
                ProductStockCollection.GetStocksByProductIndexId(productId));

            var stocks = dbResult?.Where(item =>
                item.Status == EntityStatus.Active &&
                item.Volume > 0);

            if (productVariantId > 0)
                stocks = stocks.Where(item => item.ProductVariantId == productVariantId);
            // A stock matches when its location is one of the requested ids or one of their
            // descendants from childInventoryLocations.
            if (inventoryLocationIds?.Length > 0)
                stocks =
                    stocks.Where(item =>
                        inventoryLocationIds.Contains(item.InventoryLocationId) ||
                        childInventoryLocations?.Contains(item.InventoryLocationId) == true);

            // Counted before paging, so callers get the full number of matches.
            var count = stocks.Count();

            result = new ProductStockCollection
            {
                TotalRecordsCount = count
            };

            // Example: pageSize 20 and pageIndex 2 skip 40 rows and take up to 20; pageSize 0
            // leaves the list unpaged.
            if (pageSize > 0)
                stocks = stocks.Skip(pageSize * pageIndex).Take(pageSize);
            if (stocks.Any())
                result.AddRange(stocks);
        }

        return result;
    }

    /// <summary>
    /// Returns null for a non-positive id. Reads through existingDb when it is given, else through
    /// the DbCentre created here, which is disposed on return either way.
    /// </summary>
    public static async Task<ProductStock> GetProductStockAsync(long stockId, DbCentre existingDb = null)
    {
        if (stockId > 0)
        {
            using var db = new DbCentre();
            return await (existingDb ?? db)
                .ProductStock
                .Query("Id = @stockId")
                .Params(new { stockId })
                .FetchAsync<ProductStock>();
        }

        return null;
    }

    #region Inventory Locations

    /// <summary>
    /// Inserts a new stock only when the location, product and measurement unit ids are all
    /// positive. It forces the stock Active with a fresh UTC timestamp and returns the re-read row,
    /// or null.
    /// </summary>
    public async static Task<ProductStock> GenerateNewProductStockAsync(ProductStock stock, DbCentre existingDb = null)
    {
        if (stock?.InventoryLocationId > 0 && stock.ProductId > 0 && stock.StockMeasurementUnitId > 0)
        {
            stock.Status = EntityStatus.Active;
            stock.LastUpdatedOnUtc=DateTime.UtcNow;
            using var db = new DbCentre();
            // The transaction belongs to the local DbCentre, and commit and rollback run only when
            // no existingDb was passed, so a caller's connection is left for the caller to commit.
            using var trans = await db.GetDbTransactionAsync();
            var id = await (existingDb ?? db).ProductStock
                .Insert(stock).ExecuteInsertAsync();
            if (id > 0)
            {
                if (existingDb is null) trans.Commit();
                // Queues product indexing for the stock's product after a successful insert.
                OeCore.Instance.QueueJob<ProductStock>(JobQueueType.ProductIndexing, stock.ProductId);
                return await GetProductStockAsync(id, existingDb);
            }

            if (existingDb is null) trans.Rollback();
        }

        return null;
    }

    public async static Task<ProductStock> UpdateProductStockAsync(ProductStock stock,
        DbCentre existingDb = null,bool queueCachingJob=true)
    {
        // Requires a positive Id as well as the ids checked on insert. The update matches on Id,
        // and when no row is affected it counts as failed and returns null.
        if (stock.Id > 0 && stock.InventoryLocationId > 0 && stock.ProductId > 0 && stock.StockMeasurementUnitId > 0)
        {
            stock.Status = EntityStatus.Active;
            stock.LastUpdatedOnUtc = DateTime.UtcNow;
            using var db = new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            if (await (existingDb ?? db).ProductStock
                    .Update(stock, "Id = @Id").ExecuteAsync() > 0)
            {
                if (existingDb is null) trans.Commit();
                // Callers that batch several writes pass false and handle the follow-up jobs
                // themselves.
                if (queueCachingJob)
                {
                    OeCore.Instance.QueueJob<ProductStock>(JobQueueType.ProductIndexing, stock.ProductId);
                }
                return await GetProductStockAsync(stock.Id, existingDb);
            }

            if (existingDb is null) trans.Rollback();
        }

        return null;
    }
    #endregion
    
    /// <summary>
    /// Inserts an operation log that names a stock, a product, a non-zero operation type and a
    /// creating user. It stamps the log Active with the current UTC time and returns it re-read by
    /// its new id; otherwise it returns null.
    /// </summary>
    private async static Task<ProductStockOperationLog> CreateProductStockOperationLog(
        ProductStockOperationLog log,
        DbCentre existingDb = null,bool queueCachingJob=true)
    {
        if (log?.ProductStockId > 0 &&
            log.ProductId > 0 &&
            log.OperationType != 0 &&
            log.CreatedByUserId > 0)
        {
            log.Status = EntityStatus.Active;
            log.CreatedOnUtc = DateTime.UtcNow;
            using var db = new DbCentre();
            using var trans = await db.GetDbTransactionAsync();

            var id = await (existingDb ?? db)
                .ProductStockOperationLogs
                .Insert(log).ExecuteInsertAsync();
            if (id > 0)
            {
                if (existingDb is null) trans.Commit();
                if (queueCachingJob)
                {
                    OeCore.Instance.QueueJob<ProductStock>(JobQueueType.ProductIndexing, log.ProductId);
                }
                return await GetProductStockOperationLogAsync(id, existingDb);
            }
        }

        return null;
    }

    /// <summary>
    /// Works like GetProductStockAsync for operation logs: null for a non-positive id, and
    /// existingDb is preferred over the local connection.
    /// </summary>
    private async static Task<ProductStockOperationLog>
        GetProductStockOperationLogAsync(long logId, DbCentre existingDb = null)
    {
        if (logId > 0)
        {
            using var db = new DbCentre();
            return await (existingDb ?? db)
                .ProductStockOperationLogs
                .Query("Id = @logId")
                .Params(new { logId })
                .FetchAsync<ProductStockOperationLog>();
        }

        return null;
    }

    /// <summary>
    /// Records an operation log and saves the stock's new state as one unit. The log must point at
    /// this stock and match its measurement unit, product and variant.
    /// </summary>
    public async static Task<ProductStock> OperateProductStockAsync(
        ProductStockOperationLog operationLog, ProductStock stock)
    {
        // If both are null the ids compare equal, but the positive stock id check below then fails
        // and null is returned.
        if (operationLog?.ProductStockId == stock?.Id)
        {
            if (stock?.Id > 0 &&
                operationLog.MeasureUnitId == stock.StockMeasurementUnitId &&
                operationLog.ProductId == stock.ProductId &&
                operationLog.ProductVariantId == stock.ProductVariantId)
            {
                using var db = new DbCentre();
                // Both helpers receive this db as existingDb, so neither of them commits; only
                // this method commits, and only after both succeed.
                using var trans = await db.GetDbTransactionAsync();

                // Passing false suppresses each helper's product indexing job.
                var createdLog = await CreateProductStockOperationLog(operationLog,db,false);
                var newStock = await UpdateProductStockAsync(stock,db,false);
                if (createdLog?.Id > 0 && newStock is not null && newStock.Id > 0)
                {
                    trans.Commit();
                    // After the commit, the created log is queued for workspace versioning; on any
                    // failure nothing is committed and null is returned.
                    OeCore.Instance.QueueJob<ProductStockOperationLog>(JobQueueType.WorkspaceVersioning, createdLog);
                    return newStock;
                }
            }
        }

        return null;
    }

    #endregion

    #region Inventory Management

    /// <summary>
    /// Returns a page of operation logs, newest first. It returns an empty collection when
    /// pageIndex or pageSize is negative or accountId is not positive.
    /// </summary>
    public static async Task<ProductStockOperationLogCollection> GetStockOperationLogsAsync(int pageIndex,
        int pageSize, long accountId, long productId, long productVariantId, long inventoryLocationId,
        StockOperationType[] operationTypes = null, DateTime dateFromUtc = default, DateTime dateToUtc = default,
        long operatedByUserId = 0)
    {
        if (pageIndex >= 0 &&
            pageSize >= 0 &&
            accountId > 0)
        {
            using var db = new DbCentre();
            // Each optional filter adds a clause only when its argument is positive or set.
            // Scalars are bound as parameters, while operation types are inlined as their integer
            // values.
            var query = "status = 10";
            var queryParams = new Dictionary<string, object>
            {
                { "accountId", accountId },
                { "productId", productId },
                { "productVariantId", productVariantId },
                { "inventoryLocationId", inventoryLocationId },
                { "operatedByUserId", operatedByUserId }
            };
            if (accountId > 0) query += " and accountId = @accountId";
            if (productId > 0) query += " and productId = @productId";
            if (productVariantId > 0) query += " and productVariantId = @productVariantId";
            // Includes logs from the location's descendants through the flattened hierarchy view.
            if (inventoryLocationId > 0)
                query +=
                    " and (inventoryLocationId = @inventoryLocationId or inventoryLocationId in (select id from dbo.vw_FlattenedEntityCategoryHierarchy where parentId = @inventoryLocationId))";
            if (operationTypes?.Length > 0)
                query += " and operationType in (" + string.Join(",", operationTypes.Select(item => (int)item)) + ")";
            // Each date bound is inclusive, and it is added and bound only when DateTimeUtils
            // accepts the value as a SQL datetime.
            if (DateTimeUtils.IsValidSqlDateTime(dateFromUtc))
            {
                query += " and createdOnUtc >= @dateFromUtc";
                queryParams.Add("dateFromUtc", dateFromUtc);
            }

            if (DateTimeUtils.IsValidSqlDateTime(dateToUtc))
            {
                query += " and createdOnUtc <= @dateToUtc";
                queryParams.Add("dateToUtc", dateToUtc);
            }

            if (operatedByUserId > 0)
                query += " and createdByUserId = @operatedByUserId";
            return await db.ProductStockOperationLogs
                .Query(query)
                .Params(queryParams)
                .Paginated(pageIndex, pageSize, "createdOnUtc desc")
                .FetchAsync<ProductStockOperationLog, ProductStockOperationLogCollection>();
        }

        return new ProductStockOperationLogCollection();
    }

    #endregion

    #region Inventory Operations

    /// <summary>
    /// Consumes the log's volume from the product's stocks through the caller's db, without
    /// committing, and returns true. It throws TorroZoException when there is no qualifying stock,
    /// when the unit is not found, or when the total is short and ForceOutOfStock is off.
    /// </summary>
    public static async Task<bool> ProductStockOutAsync(ProductStockOperationLog operationLog,
        DbCentre db)
    {
        var product = await ProductCommand.GetProductAsync(operationLog.ProductId,
            operationLog.ProductVariantId);
        if (product.StockControlEnabled == false)
        {
            // inventory management is not enabled for this product
            return true;
        }
        // we need to checking the inventory stock first
        var lst_stock = await GetProductStocksAsync(0, 0,
            operationLog.AccountId, operationLog.ProductId, operationLog.ProductVariantId,
            inventoryLocationIds:null,skipCache:true);
        // The stocks are read inside GetProductStocksAsync on its own DbCentre, across all
        // locations and with no paging, so only active rows with positive volume count here.
        if (lst_stock.Count <= 0) throw new TorroZoException("The product stock is not enough.");
        // Total available volume in base units, the common scale used for the comparison below.
        var all = lst_stock.Sum(p => p.VolumeToBaseUnit);

        var unit = await ProductMeasureUnitCommand.GetUnitAsync(operationLog.ProductId, operationLog.MeasureUnitId);
        if (unit is null) throw new TorroZoException("The product unit was not exsited");
        // Example: 3 of a unit worth 12 base units gives 36. The result is written back onto the
        // caller's operationLog.
        operationLog.VolumeInBaseUnit = operationLog.Volume * unit.VolumeToBaseUnit;
        // With ForceOutOfStock set, a shortfall passes. The loop then drains every stock, and any
        // amount still owed is left unlogged while the method still returns true.
        if (operationLog.VolumeInBaseUnit > all && product.ForceOutOfStock==false)
        {
            throw new TorroZoException("The product stock is not enough.");
        }

        // ok we need to find the appropriate stocks to consume
        var stocks = lst_stock.OrderBy(p => p.Id);
        // amt tracks the base-unit volume still owed as stocks are drawn in ascending id order.
        var amt = operationLog.VolumeInBaseUnit;
        foreach (var stock in stocks)
        {
            if (amt <= 0) break;
            // The whole stock fits inside what is owed, so its full volume is logged in its own
            // unit, the stock is zeroed and its base volume is subtracted. Example: with 30 owed,
            // a stock worth 24 base units leaves 6 owed.
            if (stock.VolumeToBaseUnit <= amt)
            {
                // basically, we eat up the current stock, and try the next one.
                await db.ProductStockOperationLogs.Insert(new ProductStockOperationLog
                    {
                        ProductStockId = stock.Id,
                        SalesOrderId = operationLog.SalesOrderId,
                        OperationType = operationLog.OperationType,
                        CreatedOnUtc = operationLog.CreatedOnUtc,
                        CreatedByUserId = operationLog.CreatedByUserId,
                        MeasureUnitId = stock.StockMeasurementUnitId,
                        Status = operationLog.Status,
                        Volume = stock.Volume
                    }).ExecuteInsertAsync();

                stock.Volume = 0;
                stock.LastUpdatedOnUtc = DateTime.UtcNow;
                await db.ProductStock.Update(stock, "Id=@Id").ExecuteAsync();


                amt -= stock.VolumeToBaseUnit;
            }
            else if (operationLog.MeasureUnitId == stock.StockMeasurementUnitId && amt == operationLog.VolumeInBaseUnit)
            {
                // this stock is just enough to cover this operation
                await db.ProductStockOperationLogs.Insert(new ProductStockOperationLog
                    {
                        ProductStockId = stock.Id,
                        SalesOrderId = operationLog.SalesOrderId,
                        OperationType = operationLog.OperationType,
                        CreatedOnUtc = operationLog.CreatedOnUtc,
                        CreatedByUserId = operationLog.CreatedByUserId,
                        MeasureUnitId = stock.StockMeasurementUnitId,
                        Status = operationLog.Status,
                        Volume = operationLog.Volume
                    }).ExecuteInsertAsync();

                // Reached only on the first stock drawn, while amt is untouched, and only when the
                // request uses the stock's own unit, so the requested volume comes off without any
                // conversion.
                stock.Volume -= operationLog.Volume;
                stock.LastUpdatedOnUtc = DateTime.UtcNow;
                await db.ProductStock.Update(stock, "Id=@Id").ExecuteAsync();
                amt = 0;
            }
            else if (stock.BaseMeasureUnitId == stock.StockMeasurementUnitId)
            {
                // the stock base unit is the same with required amount
                await db.ProductStockOperationLogs.Insert(new ProductStockOperationLog
                    {
                        ProductStockId = stock.Id,
                        SalesOrderId = operationLog.SalesOrderId,
                        OperationType = operationLog.OperationType,
                        CreatedOnUtc = operationLog.CreatedOnUtc,
                        CreatedByUserId = operationLog.CreatedByUserId,
                        MeasureUnitId = stock.StockMeasurementUnitId,
                        Status = operationLog.Status,
                        Volume = amt
                    }).ExecuteInsertAsync();

                // The stock is held in the base unit, so the base amount still owed is subtracted
                // as-is.
                stock.Volume -= amt;
                stock.LastUpdatedOnUtc = DateTime.UtcNow;
                await db.ProductStock.Update(stock, "Id=@Id").ExecuteAsync();

                amt = 0;
            }
            else
            {
                // this stock is not enough, and the unit of stock is bigger than the required, we need to bear some
                var targetUnit = await ProductMeasureUnitCommand.GetUnitAsync(stock.ProductId, stock.StockMeasurementUnitId);

                // Handles a stock held in a larger unit. Enough whole units are removed to cover
                // amt, and the surplus returns as a new base-unit stock; the int casts drop any
                // fraction.
                int value = (int)amt;
                int unitvalue = (int)targetUnit.VolumeToBaseUnit;
                
                // Calculate how many stock units are just enough to make up for the value
                int ceilingValue = (value + unitvalue - 1) / unitvalue;
                // Example: amt 7 with a unit worth 5 gives ceilingValue (7+4)/5 = 2 units removed,
                // bearedOut 7 % 5 = 2, and left 5 - 2 = 3 base units. When amt divides evenly,
                // left is 0 and no new row is made.
                int bearedOut = value % unitvalue;
                int left = bearedOut > 0 ? unitvalue - bearedOut : 0;

                await db.ProductStockOperationLogs.Insert(new ProductStockOperationLog
                    {
                        ProductStockId = stock.Id,
                        SalesOrderId = operationLog.SalesOrderId,
                        OperationType = operationLog.OperationType,
                        CreatedOnUtc = operationLog.CreatedOnUtc,
                        CreatedByUserId = operationLog.CreatedByUserId,
                        MeasureUnitId = stock.StockMeasurementUnitId,
                        Status = operationLog.Status,
                        Volume = ceilingValue
                    }).ExecuteInsertAsync();

                stock.Volume -= ceilingValue;
                stock.LastUpdatedOnUtc = DateTime.UtcNow;
                await db.ProductStock.Update(stock, "Id=@Id").ExecuteAsync();

                if (left > 0)
                {
                    // The surplus becomes a new Active stock in the base unit at the same
                    // location, product and variant. It gets its own log with type StockOut and
                    // volume left.
                    var id = await db.ProductStock.Insert(new ProductStock
                    {
                        Status = EntityStatus.Active,
                        ProductId = stock.ProductId,
                        ProductVariantId = stock.ProductVariantId,
                        InventoryLocationId = stock.InventoryLocationId,
                        Volume = left,
                        LastUpdatedOnUtc = DateTime.UtcNow,
                        StockMeasurementUnitId = stock.BaseMeasureUnitId
                    }).ExecuteInsertAsync();

                    await db.ProductStockOperationLogs.Insert(new ProductStockOperationLog
                        {
                            ProductStockId = id,
                            SalesOrderId = operationLog.SalesOrderId,
                            OperationType = StockOperationType.StockOut,
                            CreatedOnUtc = operationLog.CreatedOnUtc,
                            CreatedByUserId = operationLog.CreatedByUserId,
                            MeasureUnitId = stock.BaseMeasureUnitId,
                            Status = operationLog.Status,
                            Volume = left
                        }).ExecuteInsertAsync();
                }
                // Each branch other than the first settles the whole remaining amount, so the loop
                // stops at the next iteration.
                amt=0;
            }
        }

        return true;
    }

    #endregion
}
