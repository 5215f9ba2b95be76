/*
 * Reads and writes shipping rates, keeping a per-account list of all rates in PlatformIndex under
 * ShippingRateCollection.GetShippingRateByAccountIndexId. GetShippingRatesAsync answers from that
 * list when it is present. Otherwise it loads every rate of the account, indexes the full list and
 * filters it in memory. Create, update and delete each commit their own transaction and then call
 * GetShippingRatesAsync with skipCache true, which reloads and re-indexes the account's rates
 * after the write. Deleting sets Status to EntityStatus.Deleted instead of removing the row.
 */
using TorroZo.Common.Shipping;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Shippings;

public class ShippingRateCommand
{
    /// <summary>
    /// Filters in memory by status, shipping method and rate group, then pages the result. A null
    /// or empty statuses array means any status, and zero for shippingMethodId or
    /// shippingRateGroupId means no filter. An accountId of zero or less returns an empty
    /// collection.
    /// </summary>
    public static async Task<ShippingRateCollection> GetShippingRatesAsync(int pageIndex,
        int pageSize,
        long accountId,
        long shippingMethodId = 0,
        EntityStatus[] statuses = null,
        long shippingRateGroupId = 0,
        bool skipCache = false)
    {
        if (accountId > 0)
        {
            var recordsFound =
                skipCache ? null : await PlatformIndex
                    .GetFromIndexAsync<ShippingRate, ShippingRateCollection>(
                        ShippingRateCollection.GetShippingRateByAccountIndexId(accountId));
            // Any non-null cached collection, even an empty one, is used; only a null result, from
            // a missing entry or from skipCache, falls through to the database.
            if (recordsFound?.Count >= 0)
            {
                var matchingCachedRates = recordsFound?.Where(item =>
                    (statuses?.Length ?? 0) == 0 || statuses.Contains(item.Status));
                var totalCachedRecordsFound = matchingCachedRates.Count();
                if (shippingMethodId > 0)
                {
                    matchingCachedRates = matchingCachedRates.Where(item => item.ShippingMethodId == shippingMethodId);
                    totalCachedRecordsFound = matchingCachedRates.Count();
                }

                if (shippingRateGroupId > 0)
                {
                    matchingCachedRates = matchingCachedRates.Where(item => item.RateGroupId == shippingRateGroupId);
                    totalCachedRecordsFound = matchingCachedRates.Count();
                }

                // Paging comes after the total is counted and only when pageSize is positive. For
                // example, 25 matches with pageIndex 1 and pageSize 10 skip 10, return items 11 to
                // 20 and keep TotalRecordsCount at 25. A pageSize of 0 returns every match.
                if (pageIndex >= 0 && pageSize > 0)
                {
                    matchingCachedRates = matchingCachedRates
                        .Skip(pageIndex * pageSize)
                        .Take(pageSize);
                }

                if (matchingCachedRates is not null && matchingCachedRates.Count() >= 0)
                {
                    var collection = new ShippingRateCollection();
                    collection.AddRange(matchingCachedRates);

                    //Get total count of the records matched in the query
                    collection.TotalRecordsCount = totalCachedRecordsFound;

                    return collection;
                }
            }

            // Loads all of the account's rates, ordered by rate descending, with no status filter.
            using var db = new DbCentre();
            var result = await db.ShippingRates
                .Query(" accountId= @accountId", "rate desc")
                .Params(new { accountId })
                .Paginated(0, 0)
                .FetchAsync<ShippingRate, ShippingRateCollection>();
            if (result?.Count >= 0)
            {
                // Indexes the unfiltered list, so later cached reads can serve any filter; the
                // filtering below repeats the cached branch, and both copies must change together.
                await PlatformIndex.IndexItAsync(result,
                    ShippingRateCollection.GetShippingRateByAccountIndexId(accountId), null, true, true);

                var matchingRates = result?.Where(item =>
                    (statuses?.Length ?? 0) == 0 || statuses.Contains(item.Status));
                var totalRecordsFound = matchingRates.Count();
                if (shippingMethodId > 0)
                {
                    matchingRates = matchingRates.Where(item => item.ShippingMethodId == shippingMethodId);
                    totalRecordsFound = matchingRates.Count();
                }

                if (shippingRateGroupId > 0)
                {
                    matchingRates = matchingRates.Where(item => item.RateGroupId == shippingRateGroupId);
                    totalRecordsFound = matchingRates.Count();
                }

                if (pageIndex >= 0 && pageSize > 0)
                {
                    matchingRates = matchingRates
                        .Skip(pageIndex * pageSize)
                        .Take(pageSize);
                }

                if (matchingRates is not null && matchingRates.Count() >= 0)
                {
                    var collection = new ShippingRateCollection();
                    collection.AddRange(matchingRates);

                    //Get total count of the records matched in the query
                    collection.TotalRecordsCount = totalRecordsFound;

                    return collection;
                }
            }
        }

        // Reached when accountId is zero or less or when the database fetch returns null.
        return new ShippingRateCollection();
    }

    public static async Task<ShippingRate?> CreateShippingRateAsync(ShippingRate rate)
    {
        // A null rate or a ShippingMethodId of zero or less returns null before any database work.
        if (!(rate?.ShippingMethodId > 0))
        {
            return null;
        }

        // Each new rate is stored as Active, whatever status the caller set.
        rate.Status = EntityStatus.Active;

        using var db = new DbCentre();
        var transaction = await db.GetDbTransactionAsync();

        try
        {
            var newId = await db.ShippingRates
                .Insert(rate, null, null, true)
                .ExecuteInsertAsync();
            // A non-positive id returns null, and finally disposes the transaction without Commit.
            if (newId <= 0)
            {
                return null;
            }

            transaction.Commit();
            // Reloads and re-indexes the account's rates, then picks the new id from the Active
            // rates of the same method and group.
            var rates = await GetShippingRatesAsync(0, 0, rate.AccountId, rate.ShippingMethodId,
                new[] { EntityStatus.Active }, rate.RateGroupId, true);
            return rates?.FirstOrDefault(item => item.Id == newId);
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    public static async Task<ShippingRate?> GetShippingRateAsync(long rateId)
    {
        if (rateId <= 0)
        {
            return null;
        }

        using var db = new DbCentre();
        // Reads the row directly, bypassing the index, whatever its status.
        return await db.ShippingRates
            .Query("Id = @RateId")
            .Params(new { RateId = rateId })
            .FetchAsync<ShippingRate>();
    }

    public static async Task<ShippingRate?> UpdateShippingRateAsync(ShippingRate rate)
    {
        if (rate is null || rate.Id <= 0 || rate.ShippingMethodId <= 0)
        {
            return null;
        }

        using var db = new DbCentre();
        var transaction = await db.GetDbTransactionAsync();

        try
        {
            var result = await db.ShippingRates
                .Update(rate, "Id=@Id")
                .ExecuteAsync();
            if (result <= 0)
            {
                return null;
            }

            transaction.Commit();
            // The updated rate is found only if it is still Active with the same method and group;
            // otherwise null is returned even though the update was committed.
            var rates = await GetShippingRatesAsync(0, 0, rate.AccountId, rate.ShippingMethodId,
                new[] { EntityStatus.Active }, rate.RateGroupId, true);
            return rates?.FirstOrDefault(item => item.Id == rate.Id);
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    public static async Task<bool> DeleteShippingRateAsync(long shippingRateId)
    {
        if (shippingRateId <= 0)
        {
            return false;
        }

        using var db = new DbCentre();
        var transaction = await db.GetDbTransactionAsync();

        try
        {
            var rate = await db.ShippingRates.Query("Id = @shippingRateId")
                .Params(new { shippingRateId })
                .FetchAsync<ShippingRate>();
            // A missing rate yields null here and returns false.
            if (rate?.Id != shippingRateId)
            {
                return false;
            }

            // Soft delete: only Status is set, to EntityStatus.Deleted, and the row stays in the
            // table.
            var result = await db.ShippingRates.Update(new Dictionary<string, string> { { "Status", "Status" } },
                    "Id=@RateId", new { RateId = shippingRateId, Status = EntityStatus.Deleted })
                .ExecuteAsync();
            if (result <= 0)
            {
                return false;
            }

            transaction.Commit();
            // Refreshes the account's cached rates so later reads see the Deleted status; the
            // returned collection is ignored.
            await GetShippingRatesAsync(0, 0, rate.AccountId, rate.ShippingMethodId,
                new[] { EntityStatus.Active }, rate.RateGroupId, true);
            return true;
        }
        finally
        {
            transaction?.Dispose();
        }
    }
}
