/*
 * Reads, creates, updates and soft-deletes tier prices. A tier price is a unit price for one
 * product over an order-quantity range, and it can be scoped by variant and tier price group. The
 * read methods build a SQL WHERE string from whichever filters carry a value and run it through
 * the DbCentre TierPrices set. The write methods share one pattern: open a transaction, count rows
 * in vw_TierPrices whose quantity range overlaps within the same product scope, and throw
 * TorroZoDbException on any overlap. They then settle the default-price flag across that scope,
 * write, commit, queue a Product job for the product id, and re-read the row through
 * GetTierPriceAsync.
 */
using Microsoft.Extensions.Logging;
using static TorroZo.OeCore.Presets;
using TorroZo;
using TorroZo.Common;
using TorroZo.Common.Products;
using TorroZo.Restme;
using TorroZo.Restme.Dapper;
using static System.String;
namespace TorroZo.Data;

/// <summary>
/// Holds no state: every method opens its own DbCentre and disposes it before returning, so calls
/// share no connection or transaction.
/// </summary>
public class TierPriceCommand
{
    /// <summary>
    /// Returns one page of a product's tier prices, ordered by minimum quantity, then maximum
    /// quantity, then unit price. Id and quantity filters set to zero, and nullable filters set to
    /// null, add no condition. A non-positive productId, or any exception while querying, yields an
    /// empty collection rather than null or a throw; the exception is only logged.
    /// </summary>
    public static async Task<TierPriceCollection> GetTierPricesAsync(
        int pageIndex,
        int pageSize,
        long productId,
        int minOrderQuantity = 0,
        int maxOrderQuantity = 0,
        decimal? minUnitPrice = null,
        decimal? maxUnitPrice = null,
        long measureUnitId = 0,
        long productVariantId = 0,
        bool? isDefaultPrice = null,
        long tierPriceGroupId = 0,
        long currencyId = 0,
        EntityStatus? status = EntityStatus.Active,
        bool? includeCostPrice = false,
        bool? showOnlyCostPrice = false,
        bool skipCache = false)
    {
        if (productId > 0)
        {
            using (var db = new DbCentre())
            {
                try
                {
                    // Each filter below appends an AND clause, while the parameter object at the
                    // end is fixed, so clauses can be combined in any way without changing the
                    // parameters.
                    var selectBase = " productId = @ProductId";

                    if (minOrderQuantity > 0)
                        selectBase += " and minimumOrderQuantity >= @MinOrderQuantity";
                    if (maxOrderQuantity > 0)
                        selectBase += " and maximumOrderQuantity <= @MaxOrderQuantity";

                    if (minUnitPrice != null)
                        selectBase += " and unitPrice>=@MinUnitPrice";
                    if (maxUnitPrice != null)
                        selectBase += " and unitPrice<=@MaxUnitPrice";

                    if (measureUnitId > 0)
                        selectBase += " and measureUnitId=@MeasureUnitId";
                    // Matches rows for the given variant and also rows with no variant, because a
                    // NULL productVariantId is replaced by the requested id before comparing. For
                    // example, variant 7 returns rows with productVariantId 7 or NULL, but not 8.
                    if (productVariantId > 0)
                        selectBase += " and ISNULL(productVariantId,@ProductVariantId)=@ProductVariantId";
                    if (isDefaultPrice != null)
                        selectBase += " and isDefaultPrice = @IsDefaultPrice";
                    if (tierPriceGroupId > 0)
                        selectBase += " and tierPriceGroupId=@TierPriceGroupId";
                    if (currencyId > 0)
                        selectBase += " and currencyId=@CurrencyId";
                    // status defaults to Active, so a caller must pass null explicitly to get rows
                    // of every status.
                    if (status != null)
                        selectBase += " and status=@Status";
                    // includeCostPrice false excludes cost prices, with a NULL isCostPrice counted
                    // as not cost. includeCostPrice true with showOnlyCostPrice true keeps only
                    // cost prices. includeCostPrice true alone adds no condition, so both kinds
                    // come back.
                    if (includeCostPrice.GetValueOrDefault())
                    {
                        if (showOnlyCostPrice.GetValueOrDefault())
                            selectBase += "  and isCostPrice = 1";
                    }
                    else
                    {
                        selectBase += " and ISNULL(isCostPrice,0) = 0";
                    }

                    var orderByClause = "minimumOrderQuantity asc, maximumOrderQuantity asc, unitPrice asc";
                    // The fallbacks for isDefaultPrice and status are never compared, since those
                    // clauses are appended only when the values are non-null.
                    return await db.TierPrices
                        .Query(selectBase, orderByClause)
                        .Params(new { productId, minOrderQuantity, maxOrderQuantity, minUnitPrice, maxUnitPrice, measureUnitId, productVariantId, isDefaultPrice = isDefaultPrice ?? false, tierPriceGroupId, currencyId, status = status ?? 0 })
                        .Paginated(pageIndex, pageSize, orderByClause)
                        .FetchAsync<TierPrice, TierPriceCollection>();
                }
                catch (Exception e)
                {
                    // Failures are logged and swallowed, and control falls through to the empty
                    // collection below.
                    RestmeDb.Logger?.LogError(LogEventIds.Database.ExecutionError, e, e.Message);
                }
            }
        }

        return new TierPriceCollection();
    }

    /// <summary>
    /// Finds the single tier price that applies to a quantity of the product. It returns null when
    /// productId or quantity is non-positive or nothing matches. A row specific to a variant or
    /// group wins over a generic one, and among equals the lowest unit price wins.
    /// </summary>
    public static async Task<TierPrice> GetMatchedTierPriceAsync(long productId, int quantity,
        long productVariantId = 0, long tierPriceGroupId = 0)
    {
        if (productId > 0 && quantity > 0)
        {
            using (var db = new DbCentre())
            {
                // The status is written into the SQL as a literal here, not passed as a parameter
                // as in GetTierPricesAsync.
                var selectBase = "productId=@ProductId and Status=10";

                // With a variant id, rows for that variant and rows with no variant both qualify;
                // without one, only rows with no variant do, so a variant price never applies to
                // the base product. Tier price group is handled the same way below.
                if (productVariantId > 0)
                    selectBase += " and ISNULL(productVariantId,@ProductVariantId)=@ProductVariantId";
                else
                    selectBase += " and productVariantId is null";
                if (tierPriceGroupId > 0)
                    selectBase += " and ISNULL(tierPriceGroupId,@TierPriceGroupId)=@TierPriceGroupId";
                else
                    selectBase += " and tierPriceGroupId is null";

                // Quantity is compared in base units, with each row's bounds multiplied by its
                // measureUnitVolumeToBaseUnit. For example, bounds 2 to 5 with a factor of 12
                // match quantities 24 through 60, since BETWEEN includes both ends.
                selectBase +=
                    " and (@Quantity between MinimumOrderQuantity*measureUnitVolumeToBaseUnit and MaximumOrderQuantity*measureUnitVolumeToBaseUnit)";
                // The descending sorts put rows with a specific variant and group ahead of NULL
                // ones, because SQL Server sorts NULL lowest; cheaper unit prices come next. A
                // page of one row keeps only the best candidate.
                var tierPrices = await db.TierPrices
                    .Query(selectBase)
                    .Params(new { productId, quantity, tierPriceGroupId, productVariantId })
                    .Paginated(0, 1, "productVariantId desc,tierPriceGroupId desc, unitPrice asc")
                    .FetchAsync<TierPrice, TierPriceCollection>();
                if (tierPrices?.Count > 0)
                {
                    return tierPrices[0];
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Inserts a new tier price and returns the stored row. It returns null when ProductId or
    /// CurrencyId is not positive or when the insert yields no id. The passed object is changed in
    /// place, since Status, CreatedOnUtc, MaximumOrderQuantity and IsDefaultPrice may be rewritten
    /// before the insert. Conflicts and database errors are logged, rolled back and rethrown.
    /// </summary>
    public static async Task<TierPrice> CreateTierPriceAsync(TierPrice tierPrice, bool updateStatus = false)
    {
        if (tierPrice?.ProductId > 0)
        {
            if (tierPrice?.CurrencyId > 0)
            {
                // Unless updateStatus is set, the caller's Status is overwritten with Active.
                if (!updateStatus)
                    tierPrice.Status = EntityStatus.Active;

                if (!tierPrice.CreatedOnUtc.IsValidSqlDateTime())
                    tierPrice.CreatedOnUtc = DateTime.UtcNow;

                // A non-positive maximum means no upper limit; storing int.MaxValue keeps the
                // BETWEEN overlap checks below working on a closed range.
                if (tierPrice.MaximumOrderQuantity <= 0)
                    tierPrice.MaximumOrderQuantity = int.MaxValue;

                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        try
                        {
                            // Both checks use this scope: same product, a fixed status, and the
                            // same variant and group. ISNULL on both sides makes NULL and 0
                            // compare equal.
                            var selectBase = " select count(id) from vw_TierPrices where productId = @ProductId and status = 10";
                            selectBase += " and ISNULL(productVariantId,0)=ISNULL(@ProductVariantId,0)";
                            selectBase += " and ISNULL(tierPriceGroupId,0)=ISNULL(@TierPriceGroupId,0)";

                            // Together the three conditions catch any overlap of inclusive ranges:
                            // an existing minimum inside the new range, an existing maximum inside
                            // it, or the new minimum inside an existing range. Existing 1 to 10
                            // against new 5 to 20 matches on the existing maximum 10, while
                            // existing 11 to 20 against new 1 to 10 matches nothing and is
                            // allowed. Ranges that only touch, such as 1 to 10 and 10 to 20, still
                            // count as overlapping.
                            var qtyCheckQuery =
                                $"{selectBase} and ((minimumOrderQuantity between @MinOrderQuantity and @MaxOrderQuantity) or (maximumOrderQuantity between @MinOrderQuantity and @MaxOrderQuantity) or (@MinOrderQuantity between minimumOrderQuantity and maximumOrderQuantity))";
                            var productCheckQueryResult = await db.ExecuteScalarAsync<int>(qtyCheckQuery,
                                new
                                {
                                    productId = tierPrice.ProductId,
                                    status = EntityStatus.Active,
                                    tierPriceGroupId = tierPrice.TierPriceGroupId,
                                    productVariantId = tierPrice.ProductVariantId,
                                    minOrderQuantity = tierPrice.MinimumOrderQuantity,
                                    maxOrderQuantity = tierPrice.MaximumOrderQuantity
                                });
                            // Throwing here sends control to the TorroZoDbException handler, which
                            // logs and rolls back before rethrowing.
                            if (productCheckQueryResult > 0)
                            {
                                throw new TorroZoDbException(
                                    $"New price's quantity range conflicts with existing price definitions. (product id: {tierPrice.ProductId})",
                                    LogEventIds.General.BusinessLogicCustomErrorId,
                                    LogEventIds.General.BusinessLogicCustomErrorName);
                            }


                            // Counts the existing default prices in the same scope. When there are
                            // none, the new price is made the default, so the first price in a
                            // scope becomes its default even if the caller did not set the flag.
                            var queryCheckForDefaultPrice = selectBase +
                                                            " and isDefaultPrice = 1 and ISNULL(TierPriceGroupId,0)=@TierPriceGroupId and ISNULL(ProductVariantId,0)=@ProductVariantId";

                            var qtyCheckForDefaultPriceResult = await db.ExecuteScalarAsync<int>(queryCheckForDefaultPrice,
                                new
                                {
                                    productId = tierPrice.ProductId,
                                    status = tierPrice.Status,
                                    tierPriceGroupId = tierPrice.TierPriceGroupId,
                                    productVariantId = tierPrice.ProductVariantId
                                });
                            if (qtyCheckForDefaultPriceResult <= 0)
                            {
                                tierPrice.IsDefaultPrice = true;
                            }

                            var resultId = await db.TierPrices.Insert(tierPrice).ExecuteInsertAsync();
                            if (resultId > 0)
                            {
                                // When the new row is the default, every other row with the same
                                // product, group and variant loses the flag, whatever its status,
                                // which leaves this row as the scope's only default.
                                if (tierPrice.IsDefaultPrice)
                                {
                                    //update any other as non default
                                    await db.ExecuteAsync(
                                        "update TierPrices set IsDefaultPrice=0 where  Id <> @TierPriceId  and productId=@ProductId  and ISNULL(TierPriceGroupId,0)=@TierPriceGroupId and ISNULL(ProductVariantId,0)=@ProductVariantId",
                                        new
                                        {
                                            TierPriceId = resultId, productId = tierPrice.ProductId,
                                            tierPriceGroupId = tierPrice.TierPriceGroupId, productVariantId = tierPrice.ProductVariantId
                                        });
                                }

                                // The Product job is queued only after commit, so a rolled-back
                                // insert never queues one. The re-read runs on its own connection
                                // and sees the committed row.
                                transaction.Commit();
                                OeCore.Instance.QueueJob<Product>(refId: tierPrice.ProductId);
                                return await GetTierPriceAsync(resultId);
                            }

                            // Reached when the insert returned no id; the transaction is left
                            // uncommitted.
                            return null;
                        }
                        catch (TorroZoDbException oex)
                        {
                            RestmeDb.Logger?.LogError(LogEventIds.Database.LogicConflicts, oex, oex.Message);
                            transaction.Rollback();
                            throw oex;
                        }
                        catch (Exception ex)
                        {
                            RestmeDb.Logger?.LogError(LogEventIds.Database.GeneralError, ex, ex.Message);
                            transaction.Rollback();
                            throw ex;
                        }
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Loads a tier price by id with no status filter, so soft-deleted rows come back too. It
    /// returns null for a non-positive id.
    /// </summary>
    public static async Task<TierPrice> GetTierPriceAsync(long tierPriceId)
    {
        if (tierPriceId > 0)
        {
            using (var db = new DbCentre())
            {
                return await db.TierPrices.Query("Id = @Id").Params(new { Id = tierPriceId }).FetchAsync<TierPrice>();
            }
        }

        return null;
    }

    /// <summary>
    /// Saves changes to an existing tier price and returns the re-read row. It returns null when
    /// Id, ProductId or CurrencyId is not positive, when no row with that Id is found, or when the
    /// update changes no rows. With createPriceHistory set, the row's values from before the update
    /// are written to TierPriceHistories under priceChangeType.
    /// </summary>
    public static async Task<TierPrice> UpdateTierPriceAsync(TierPrice tierPrice, bool updateTimeStamp = true,
        bool updateStatus = false, bool createPriceHistory = true,
        TierPriceChangeType priceChangeType = TierPriceChangeType.Manual)
    {
        if (tierPrice?.Id > 0)
        {
            if (tierPrice?.ProductId > 0)
            {
                if (tierPrice?.CurrencyId > 0)
                {
                    if (!updateStatus)
                        tierPrice.Status = EntityStatus.Active;

                    if (!tierPrice.CreatedOnUtc.IsValidSqlDateTime())
                        tierPrice.CreatedOnUtc = DateTime.UtcNow;

                    // The non-short-circuit | evaluates both sides, and the stamp is refreshed
                    // when updateTimeStamp is true or the current value fails the SQL date check.
                    if (!tierPrice.UpdatedOnUtc.IsValidSqlDateTime() | updateTimeStamp)
                        tierPrice.UpdatedOnUtc = DateTime.UtcNow;

                    if (tierPrice.MaximumOrderQuantity <= 0)
                        tierPrice.MaximumOrderQuantity = int.MaxValue;

                    using (var db = new DbCentre())
                    {
                        using (var transaction = await db.GetDbTransactionAsync())
                        {
                            try
                            {
                                // Unlike creation, this scope compares status with the record's
                                // own Status and excludes the record itself, so its current range
                                // never conflicts with itself.
                                var selectBase =
                                    " select count(id) from vw_TierPrices where productId = @ProductId and Status = @Status and Id <> @TierPriceId";
                                // Variant and group match exactly here: a positive id matches only
                                // that id, and otherwise only NULL rows match. Creation instead
                                // treats NULL and 0 as equal through ISNULL.
                                if (tierPrice.ProductVariantId > 0)
                                {
                                    selectBase += " and productVariantId=@ProductVariantId";
                                }
                                else
                                {
                                    selectBase += " and productVariantId is null";
                                }

                                if (tierPrice.TierPriceGroupId > 0)
                                {
                                    selectBase += " and tierPriceGroupId=@TierPriceGroupId";
                                }
                                else
                                {
                                    selectBase += " and tierPriceGroupId is null";
                                }

                                // This is the same inclusive overlap test as in creation. For
                                // example, widening a 1 to 10 row to 1 to 15 fails while a sibling
                                // covers 11 to 20, because 11 lies between 1 and 15.
                                var qtyCheckQuery =
                                    $"{selectBase} and ((minimumOrderQuantity between @MinOrderQuantity and @MaxOrderQuantity) or (maximumOrderQuantity between @MinOrderQuantity and @MaxOrderQuantity) or (@MinOrderQuantity between minimumOrderQuantity and maximumOrderQuantity))";
                                var productCheckQueryResult = await db.ExecuteScalarAsync<int>(qtyCheckQuery,
                                    new
                                    {
                                        TierPriceId = tierPrice.Id,
                                        productId = tierPrice.ProductId,
                                        status = tierPrice.Status,
                                        tierPriceGroupId = tierPrice.TierPriceGroupId,
                                        productVariantId = tierPrice.ProductVariantId,
                                        minOrderQuantity = tierPrice.MinimumOrderQuantity,
                                        maxOrderQuantity = tierPrice.MaximumOrderQuantity
                                    });
                                if (productCheckQueryResult > 0)
                                {
                                    throw new TorroZoDbException(
                                        "New price's quantity range conflicts with existing price definitions.",
                                        LogEventIds.General.BusinessLogicCustomErrorId,
                                        LogEventIds.General.BusinessLogicCustomErrorName);
                                }

                                var queryCheckForDefaultPrice = selectBase +
                                                                " and isDefaultPrice = 1 and ISNULL(TierPriceGroupId,0)=@TierPriceGroupId and ISNULL(ProductVariantId,0)=@ProductVariantId";

                                var qtyCheckForDefaultPriceResult = await db.ExecuteScalarAsync<int>(queryCheckForDefaultPrice,
                                    new
                                    {
                                        TierPriceId = tierPrice.Id,
                                        productId = tierPrice.ProductId,
                                        status = tierPrice.Status,
                                        tierPriceGroupId = tierPrice.TierPriceGroupId,
                                        productVariantId = tierPrice.ProductVariantId
                                    });
                                // If no other default exists in the scope, this record becomes the
                                // default, so setting IsDefaultPrice false on the scope's only
                                // default has no effect.
                                if (qtyCheckForDefaultPriceResult <= 0)
                                {
                                    tierPrice.IsDefaultPrice = true;
                                }

                                // Clearing the flag on other rows happens before this row is
                                // saved, and unlike creation it touches only rows with the same
                                // status.
                                if (tierPrice.IsDefaultPrice)
                                    await db.ExecuteAsync(
                                        "update TierPrices set IsDefaultPrice=0 where  Id <> @TierPriceId  and productId=@ProductId  and Status=@Status  and ISNULL(TierPriceGroupId,0)=@TierPriceGroupId and ISNULL(ProductVariantId,0)=@ProductVariantId",
                                        new
                                        {
                                            TierPriceId = tierPrice.Id, productId = tierPrice.ProductId, status = tierPrice.Status,
                                            tierPriceGroupId = tierPrice.TierPriceGroupId, productVariantId = tierPrice.ProductVariantId
                                        });

                                // Read inside the transaction. The default-flag update above
                                // excludes this Id, so original still holds the row's values from
                                // before the update, which the history entry needs.
                                var original = await db.TierPrices.Query("id = @Id").Params(new { tierPrice.Id })
                                    .FetchAsync<TierPrice>();
                                if (original?.Id == tierPrice.Id)
                                {
                                    // CreatedOnUtc is left out of the UPDATE, so the stored
                                    // creation time is kept and the default assigned earlier only
                                    // changes the caller's object.
                                    if ((await db.TierPrices.Update(tierPrice, "Id = @Id", excludedColumns: new[] { "CreatedOnUtc" })
                                            .AddParams(new { tierPrice.Id }).ExecuteAsync()) > 0)
                                    {
                                        if (createPriceHistory)
                                        {
                                            // The history row copies the original values, not the
                                            // new ones, so it records what the price was before
                                            // this change.
                                            await db.TierPriceHistories.Insert(new TierPriceHistory
                                            {
                                                CurrencyId = original.CurrencyId,
                                                LoggedOnUtc = DateTime.UtcNow,
                                                MaximumOrderQuantity = original.MaximumOrderQuantity,
                                                MeasureUnitId = original.MeasureUnitId,
                                                MinimumOrderQuantity = original.MinimumOrderQuantity,
                                                Status = EntityStatus.Active,
                                                TierPriceGroupId = original.TierPriceGroupId,
                                                TierPriceId = original.Id,
                                                UnitPrice = original.UnitPrice,
                                                PriceChangeType = priceChangeType
                                            }).ExecuteInsertAsync();
                                        }

                                        transaction.Commit();
                                        OeCore.Instance.QueueJob<Product>(refId: tierPrice.ProductId);
                                        return await GetTierPriceAsync(tierPrice.Id);
                                    }
                                }

                                // Reached when the row is missing or no rows were updated; nothing
                                // is committed.
                                return null;
                            }
                            catch (TorroZoDbException oex)
                            {
                                RestmeDb.Logger?.LogError(LogEventIds.Database.LogicConflicts, oex, oex.Message);
                                transaction.Rollback();
                                throw oex;
                            }
                            catch (Exception ex)
                            {
                                RestmeDb.Logger?.LogError(LogEventIds.Database.GeneralError, ex, ex.Message);
                                transaction.Rollback();
                                throw ex;
                            }
                        }
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Soft-deletes a tier price by setting its status to Deleted, and returns true when a row was
    /// changed. A default price with no group and no variant cannot be deleted and throws
    /// TorroZoDbException. A default price scoped to a group or a variant can be deleted.
    /// </summary>
    public static async Task<bool> DeleteTierPriceAsync(long tierPriceId)
    {
        if (tierPriceId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    try
                    {
                        var tierPrice = await db.TierPrices.Query("Id=@Id").Params(new { Id = tierPriceId })
                            .FetchAsync<TierPrice>();
                        // If the id matches no row, tierPrice is null and the guard is skipped.
                        // The update then changes nothing, so the method rolls back and returns
                        // false.
                        if (tierPrice?.Id == tierPriceId && tierPrice.IsDefaultPrice &&
                            tierPrice.TierPriceGroupId == 0 && tierPrice.ProductVariantId == 0)
                        {
                            throw new TorroZoDbException("Can not delete a default price.",
                                LogEventIds.General.BusinessLogicCustomErrorId,
                                LogEventIds.General.BusinessLogicCustomErrorName);
                        }

                        var result =
                            await db.ExecuteAsync("update TierPrices set status = @EntityStatus where Id=@TierPriceId",
                                new { TierPriceId = tierPriceId, EntityStatus = EntityStatus.Deleted });
                        if (result > 0)
                        {
                            transaction.Commit();
                            // The job is queued after commit, using the product id read before the
                            // status change.
                            OeCore.Instance.QueueJob<Product>(refId: tierPrice.ProductId);
                            return true;
                        }

                        transaction.Rollback();
                        return false;
                    }
                    catch (TorroZoDbException oex)
                    {
                        RestmeDb.Logger?.LogError(LogEventIds.Database.LogicConflicts, oex, oex.Message);
                        transaction.Rollback();
                        throw oex;
                    }
                    catch (Exception ex)
                    {
                        // Unexpected errors are logged under the update error id, rolled back and
                        // rethrown.
                        RestmeDb.Logger?.LogError(LogEventIds.Database.UpdateError, ex, ex.Message);
                        transaction.Rollback();
                        throw ex;
                    }
                }
            }
        }

        return false;
    }
}
