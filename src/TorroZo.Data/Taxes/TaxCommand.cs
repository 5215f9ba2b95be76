/*
 * Reads and writes an account's tax rates through DbCentre. Listing can be served from a
 * per-account cached collection in the platform index, keyed by
 * TaxRateCollection.GetTaxesByAccountIndexId. The unfiltered Active query fills that collection,
 * and each create, update or delete rebuilds it after commit via
 * PlatformIndex.Taxation.ReindexTaxRatesAsync. Single rates are always read straight from the
 * database, and deletion only changes the status.
 */
#region Using

using TorroZo.Common.Taxes;
using TorroZo.Restme.Dapper;

#endregion

namespace TorroZo.Data.Taxes
{
    public class TaxCommand
    {
        public static async Task<TaxRateCollection> GetTaxRatesAsync(int pageIndex,
            int pageSize, long accountId, long countryId = 0, long taxCategoryId = 0,
            EntityStatus? status = default, bool? includeSubCategories = default, bool skipCache = false)
        {
            var result = new TaxRateCollection();
            if (accountId <= 0) return result;
            // The cache is tried only for the unpaged, unfiltered list of Active rates; any page,
            // filter, other status or skipCache goes to the database. An empty cached result also
            // falls through to the database.
            if (pageIndex <= 0 && pageSize <= 0 && countryId <= 0 && taxCategoryId <= 0 &&
                status == EntityStatus.Active && !skipCache)
            {
                result = await PlatformIndex.GetFromIndexAsync<TaxRate, TaxRateCollection>(TaxRateCollection
                    .GetTaxesByAccountIndexId(accountId));
                if (result?.Count > 0) return result;
            }

            using var dbCentre = new DbCentre();
            var whereClause = $" accountId=@AccountId";
            if (countryId > 0) whereClause += $" and countryId = @CountryId";
            // A null or default status selects rows with status 10 or 30 instead of one exact
            // status.
            if (status.HasValue && status.Value != default)
                whereClause += " and status = @Status";
            else whereClause += " and status in (10,30)";
            // includeSubCategories defaults to true: null or true also matches rates in every
            // descendant category, while false matches only the given category.
            if (taxCategoryId > 0)
                if (includeSubCategories == default || includeSubCategories == true)
                    whereClause += $@" and (taxCategoryId = @TaxCategoryId or taxCategoryId in
                        (select childId from dbo.fn_TaxCategories_GetHierarchicalChildrenIds(@TaxCategoryId)))";
                else whereClause += " and taxCategoryId = @TaxCategoryId";

            // Rates are ordered by rate ascending. When no status is given, it is bound as its
            // default value, which the clause then does not use.
            result = await dbCentre.TaxRates.Query(whereClause)
                .Paginated(pageIndex, pageSize, " rate asc")
                .Params(new
                    { accountId, countryId, status = status.GetValueOrDefault(), taxCategoryId })
                .FetchAsync<TaxRate, TaxRateCollection>();

            // Results of the unfiltered Active query are written back to the index, even when
            // empty, so a skipCache call refreshes the cached list.
            if (pageIndex <= 0 && pageSize <= 0 && countryId <= 0 && taxCategoryId <= 0 &&
                status == EntityStatus.Active)
                await PlatformIndex.IndexItAsync(result ?? new TaxRateCollection(),
                    TaxRateCollection.GetTaxesByAccountIndexId(accountId));
            return result;
        }

        public static async Task<TaxRate> UpdateTaxRateAsync(TaxRate rate)
        {
            // The rate, country, account and category ids must all be positive.
            if (!(rate?.Id > 0) || rate.CountryId <= 0 ||
                rate.AccountId <= 0 || rate.TaxCategoryId <= 0) return null;

            using var dbCentre = new DbCentre();
            using var transaction = await dbCentre.GetDbTransactionAsync();
            var noOfRowsUpdated = await dbCentre.TaxRates.Update(rate, "Id = @Id")
                .ExecuteAsync();
            // When no row matched, null is returned without committing or reindexing.
            if (noOfRowsUpdated <= 0) return null;
            transaction.Commit();
            // The account's cached rate list is rebuilt after commit, and the saved row is then
            // reread from the database.
            await PlatformIndex.Taxation.ReindexTaxRatesAsync(rate.AccountId);
            return await GetTaxRateAsync(rate.Id);
        }

        public static async Task<TaxRate> GetTaxRateAsync(long rateId)
        {
            // Reads from the database on every call, with no cache lookup.
            if (rateId <= 0) return null;
            using var dbCentre = new DbCentre();
            return await dbCentre.TaxRates.Query("Id = @Id")
                .Params(new { Id = rateId })
                .FetchAsync<TaxRate>();
        }

        public static async Task<TaxRate> CreateTaxRateAsync(TaxRate rate)
        {
            // New rates need positive country, account and category ids and are always created
            // Active.
            if (rate.CountryId <= 0 || rate.AccountId <= 0 || rate.TaxCategoryId <= 0) return null;
            rate.Status = EntityStatus.Active;
            using var dbCentre = new DbCentre();
            using var transaction = await dbCentre.GetDbTransactionAsync();
            var newId = await dbCentre.TaxRates.Insert(rate, grabKey: true)
                .ExecuteInsertAsync();
            if (newId <= 0) return null;
            transaction.Commit();
            await PlatformIndex.Taxation.ReindexTaxRatesAsync(rate.AccountId);
            return await GetTaxRateAsync(newId);
        }

        public static async Task<bool> DeleteTaxRateAsync(long rateId)
        {
            if (rateId <= 0)
            {
                return false;
            }

            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            // The rate is loaded first to learn its account id for reindexing; GetTaxRateAsync
            // opens its own DbCentre for this read.
            var rate = await GetTaxRateAsync(rateId);
            // An id with no matching row skips the update and still returns true.
            if (rate?.Id > 0)
            {
                // Only the Status column is written, bound to the Deleted value, so the row stays
                // in the table.
                var dbQuery = db.TaxRates.Update(new Dictionary<string, string>
                    {
                        { "Status", "Status" }
                    }, "Id = @Id",
                    new
                    {
                        Id = rateId,
                        Status = EntityStatus.Deleted
                    });
                if (await dbQuery.ExecuteAsync() <= 0) return false;
                transaction.Commit();
                await PlatformIndex.Taxation.ReindexTaxRatesAsync(rate.AccountId);
            }

            return true;
        }
    }
}
