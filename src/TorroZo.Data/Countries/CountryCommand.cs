/*
 * Reads and rewrites which countries are linked to an account, site, sales channel or shipping
 * method, and also lists all countries whose status is 10. Each read method first tries
 * PlatformIndex under a key built by a CountryCollection helper. On a miss it queries the
 * Countries table through a new DbCentre and writes the result back to the index. Each Associate
 * method loads the current link rows inside a transaction, inserts missing links, deletes links
 * absent from the request, and commits only if every step affected rows. It then calls the
 * matching read method with skipCache set, so the index is reloaded from the database.
 */
using TorroZo;
using TorroZo.Common.Directory;
using TorroZo.Restme;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Countries;

/// <summary>
/// Every method is static and opens and disposes its own DbCentre, so calls share nothing but the
/// PlatformIndex entries.
/// </summary>
public class CountryCommand
{
    /// <summary>
    /// Returns all countries whose status is 10. Unlike the filtered lookups below, an empty index
    /// entry counts as a miss, and an empty database result is never indexed.
    /// </summary>
    public static async Task<CountryCollection> GetAllCountriesInSystemAsync(bool skipCache = false)
    {
        CountryCollection result = new CountryCollection();
        // With skipCache true the index read is bypassed, but a non-empty database result is still
        // written back, which refreshes the entry.
        if (skipCache == false)
        {
            result = await PlatformIndex.GetFromIndexAsync<Country, CountryCollection>(
                CountryCollection.GetSystemEnabledCountries());
            // A null or empty index entry falls through to the database.
            if (result?.Count > 0) return result;
        }

        using DbCentre db = new DbCentre();
        // If the fetch returns null, result stays null and that null is what the method returns.
        result = await db.Countries.Query().Where("status = 10").FetchAsync<Country, CountryCollection>();
        if (result?.Count > 0)
        {
            // This write is awaited, so it finishes before the caller gets the list; the per-owner
            // lookups below start their index writes in the background instead.
            await PlatformIndex.IndexItAsync(result, CountryCollection.GetSystemEnabledCountries());
        }

        return result;
    }

    /// <summary>
    /// Returns countries with status 10 linked to the account in Countries_Accounts. An accountId
    /// of zero or less returns an empty collection without touching the index or the database.
    /// </summary>
    public static async Task<CountryCollection> GetEnabledCountriesByAccountAsync(
        long accountId,
        bool skipCache = false)
    {
        CountryCollection result = new CountryCollection();
        if (accountId > 0)
        {
            if (skipCache == false)
            {
                result = await PlatformIndex.GetFromIndexAsync<Country, CountryCollection>(
                    CountryCollection.GetEnabledCountriesByAccountSearchIndexId(accountId));
                // Any non-null entry is a hit, including an empty collection, so an account with
                // no countries is served from the index after its first lookup.
                if (result is not null) return result;
            }

            using (DbCentre db = new DbCentre())
            {
                result = await db.Countries.Query()
                    .Where(
                        "status = 10 and Id in (SELECT CountryId FROM Countries_Accounts WHERE AccountId=@AccountId)")
                    .Params(new { AccountId = accountId })
                    .FetchAsync<Country, CountryCollection>();
            }

            // For a non-null result Count is never negative, so this holds for every fetched
            // collection, empty ones included; only a null result skips indexing. The write is not
            // awaited, so a read right after may still see the old entry.
            if (result?.Count >= 0)
            {
                ThreadUtils.RunInBackgroundAndForget(
                    PlatformIndex.IndexItAsync(result, CountryCollection.GetEnabledCountriesByAccountSearchIndexId(accountId)));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns countries with status 10 linked to the shipping method, keeping only links whose
    /// isExclusion is 0 or NULL, so countries stored as exclusions are never in this list. The
    /// cache rules match the account lookup.
    /// </summary>
    public static async Task<CountryCollection> GetEnabledCountriesByShippingMethodAsync(
        long shippingMethodId,
        bool skipCache = false)
    {
        CountryCollection result = new CountryCollection();
        if (shippingMethodId > 0)
        {
            if (skipCache == false)
            {
                result = await PlatformIndex.GetFromIndexAsync<Country, CountryCollection>(
                    CountryCollection.GetEnabledCountriesByShippingMethodIndexId(shippingMethodId));
                if (result is not null) return result;
            }

            using (DbCentre db = new DbCentre())
            {
                result = await db.Countries.Query()
                    .Where(
                        "status = 10 and Id in (SELECT CountryId FROM ShippingMethods_Countries WHERE ShippingMethodId=@shippingMethodId and ISNULL(isExclusion,0)=0)")
                    .Params(new { shippingMethodId })
                    .FetchAsync<Country, CountryCollection>();
            }

            if (result?.Count >= 0)
            {
                ThreadUtils.RunInBackgroundAndForget(
                    PlatformIndex.IndexItAsync(result, CountryCollection.GetEnabledCountriesByShippingMethodIndexId(shippingMethodId)));
            }
        }

        return result;
    }

    /// <summary>
    /// Same flow as the account lookup, keyed by sales channel and reading Countries_SalesChannels.
    /// </summary>
    public static async Task<CountryCollection> GetEnabledCountriesBySalesChannelAsync(long salesChannelId,
        bool skipCache = false)
    {
        CountryCollection result = new CountryCollection();
        if (salesChannelId > 0)
        {
            if (skipCache == false)
            {
                result = await PlatformIndex.GetFromIndexAsync<Country, CountryCollection>(
                    CountryCollection.GetEnabledCountriesBySalesChannelIndexId(salesChannelId));
                if (result is not null) return result;
            }

            using (DbCentre db = new DbCentre())
            {
                result = await db.Countries.Query()
                    .Where(
                        "status = 10 and Id in (SELECT CountryId FROM Countries_SalesChannels WHERE SalesChannelId=@salesChannelId)")
                    .Params(new { salesChannelId })
                    .FetchAsync<Country, CountryCollection>();
            }

            if (result?.Count >= 0)
            {
                ThreadUtils.RunInBackgroundAndForget(
                    PlatformIndex.IndexItAsync(result, CountryCollection.GetEnabledCountriesBySalesChannelIndexId(salesChannelId)));
            }
        }

        return result;
    }

    /// <summary>
    /// Same flow as the account lookup, keyed by site and reading Countries_Sites.
    /// AssociateCountryToSiteAsync calls it with skipCache true to return the list after a commit.
    /// </summary>
    public static async Task<CountryCollection> GetEnabledCountriesBySiteAsync(
        long siteId,
        bool skipCache = false)
    {
        CountryCollection result = new CountryCollection();
        if (siteId > 0)
        {
            if (skipCache == false)
            {
                result = await PlatformIndex.GetFromIndexAsync<Country, CountryCollection>(
                    CountryCollection.GetEnabledCountriesBySiteIndexId(siteId));
                if (result is not null) return result;
            }

            using (DbCentre db = new DbCentre())
            {
                result = await db.Countries.Query()
                    .Where(
                        "status = 10 and Id in (SELECT CountryId FROM Countries_Sites WHERE SiteId=@SiteId)")
                    .Params(new { SiteId = siteId })
                    .FetchAsync<Country, CountryCollection>();
            }

            if (result?.Count >= 0)
            {
                ThreadUtils.RunInBackgroundAndForget(
                    PlatformIndex.IndexItAsync(result, CountryCollection.GetEnabledCountriesBySiteIndexId(siteId)));
            }
        }

        return result;
    }

    /// <summary>
    /// Makes the site's links in Countries_Sites match countryIds exactly and returns the site's
    /// enabled countries, read fresh. Returns an empty collection when siteId is not positive, when
    /// countryIds is null, or when any step affects no rows.
    /// </summary>
    public static async Task<CountryCollection> AssociateCountryToSiteAsync(long siteId, long[] countryIds)
    {
        // A null countryIds makes the lifted comparison false, so nothing runs. An empty array
        // passes the check and, through the delete step, removes every existing link for the site.
        if (siteId > 0 && countryIds?.Length >= 0)
        {
            using (DbCentre db = new DbCentre())
            using (System.Data.IDbTransaction transaction = await db.GetDbTransactionAsync())
            {
                // Loads the site's current links; a null fetch becomes an empty collection so the
                // set comparisons below can work on it.
                var enabledCountries = await db.CountriesInSites.Query()
                    .Where("siteId = @siteId")
                    .Params(new { siteId })
                    .FetchAsync<CountryInSiteAssociation, CountryInSiteAssociationCollection>() ?? [];
                // Example: existing links {1, 2, 3} and countryIds {2, 4} give countryIdsToAdd {4}
                // and countryIdsToDelete {1, 3}, and 2 is left alone. Both are lazy LINQ sequences
                // over the in-memory lists, so rows written later in this method do not change
                // them. A new ID listed twice in countryIds is inserted twice.
                var countryIdsToAdd = countryIds?
                    .Where(item => enabledCountries.Count(c => c.CountryId == item) <= 0);
                var countryIdsToDelete = enabledCountries?
                    .Where(item => countryIds?.Count(c => c == item.CountryId) <= 0)?
                    .Select(item => item.CountryId);
                var result = true;
                if (countryIdsToAdd is not null && countryIdsToAdd.Count() > 0)
                {
                    foreach (var countryId in countryIdsToAdd)
                    {
                        // After a failed insert the remaining IDs are skipped rather than breaking
                        // the loop. Because result stays false, the delete and the commit below
                        // are skipped too.
                        if (result == false) continue;
                        var insertQuery = db.CountriesInSites.Insert(new CountryInSiteAssociation()
                        {
                            CountryId = countryId,
                            SiteId = siteId
                        });
                        // An insert counts as failed when it reports zero affected rows.
                        result = (await insertQuery.ExecuteAsync() > 0);
                    }
                }

                if (countryIdsToDelete?.Count() > 0)
                {
                    // The IDs are longs joined into a comma-separated list for the IN clause; for
                    // example, {1, 3} becomes "1,3". siteId is passed as a parameter.
                    var idsToDeleteString = string.Join(",", countryIdsToDelete);
                    if (result)
                    {
                        // Zero deleted rows also sets result to false and prevents the commit.
                        result = (await db.CountriesInSites.FullQuery(
                                $"delete from countries_sites where countryId in ({idsToDeleteString}) and siteId = @siteId")
                            .Params(new { siteId })
                            .ExecuteAsync() > 0);
                    }
                }

                // Only a fully successful run commits. Otherwise the transaction is disposed
                // without Commit, and the method returns an empty collection.
                if (result == true)
                {
                    transaction.Commit();
                    // Rereads with skipCache true so the response reflects the committed rows and
                    // the site's index entry is rewritten in the background.
                    return await GetEnabledCountriesBySiteAsync(siteId, true);
                }
            }
        }

        return new CountryCollection();
    }

    /// <summary>
    /// Applies the same add-then-delete reconciliation as AssociateCountryToSiteAsync to
    /// Countries_Accounts for one account, and returns the account's countries after the commit.
    /// </summary>
    public static async Task<CountryCollection> AssociateCountryToAccountAsync(long accountId, long[] countryIds)
    {
        if (accountId > 0 && countryIds?.Length >= 0)
        {
            using (DbCentre db = new DbCentre())
            using (System.Data.IDbTransaction transaction = await db.GetDbTransactionAsync())
            {
                var enabledCountries = await db.CountriesInAccounts.Query()
                    .Where("accountId = @accountId")
                    .Params(new { accountId })
                    .FetchAsync<CountryInAccountAssociation, CountryInAccountAssociationCollection>() ?? [];
                var countryIdsToAdd = countryIds?
                    .Where(item => enabledCountries.Count(c => c.CountryId == item) <= 0);
                var countryIdsToDelete = enabledCountries?
                    .Where(item => countryIds?.Count(c => c == item.CountryId) <= 0)?
                    .Select(item => item.CountryId);
                var result = true;
                if (countryIdsToAdd is not null && countryIdsToAdd.Count() > 0)
                {
                    foreach (var countryId in countryIdsToAdd)
                    {
                        if (result == false) continue;
                        var insertQuery = db.CountriesInAccounts.Insert(new CountryInAccountAssociation()
                        {
                            CountryId = countryId,
                            AccountId = accountId
                        });
                        result = (await insertQuery.ExecuteAsync() > 0);
                    }
                }

                if (countryIdsToDelete?.Count() > 0)
                {
                    var idsToDeleteString = string.Join(",", countryIdsToDelete);
                    if (result)
                    {
                        result = (await db.CountriesInAccounts.FullQuery(
                                $"delete from countries_accounts where countryId in ({idsToDeleteString}) and accountId = @accountId")
                            .Params(new { accountId })
                            .ExecuteAsync() > 0);
                    }
                }

                if (result == true)
                {
                    transaction.Commit();
                    return await GetEnabledCountriesByAccountAsync(accountId, true);
                }
            }
        }

        return new CountryCollection();
    }

    /// <summary>
    /// Applies the same reconciliation to Countries_SalesChannels for one sales channel.
    /// </summary>
    public static async Task<CountryCollection> AssociateCountryToSalesChannelAsync(
        long salesChannelId,
        long[] countryIds)
    {
        if (salesChannelId > 0 && countryIds?.Length >= 0)
        {
            using (DbCentre db = new DbCentre())
            using (System.Data.IDbTransaction transaction = await db.GetDbTransactionAsync())
            {
                var enabledCountries = await db.CountriesInSalesChannels.Query()
                    .Where("salesChannelId = @salesChannelId")
                    .Params(new { salesChannelId })
                    .FetchAsync<CountryInSalesChannelAssociation, CountryInSalesChannelAssociationCollection>() ??
                                       [];
                var countryIdsToAdd = countryIds?
                    .Where(item => enabledCountries.Count(c => c.CountryId == item) <= 0);
                var countryIdsToDelete = enabledCountries?
                    .Where(item => countryIds?.Count(c => c == item.CountryId) <= 0)?
                    .Select(item => item.CountryId);
                bool result = true;
                if (countryIdsToAdd is not null && countryIdsToAdd.Count() > 0)
                {
                    foreach (var countryId in countryIdsToAdd)
                    {
                        if (result == false) continue;
                        var insertQuery = db.CountriesInSalesChannels.Insert(new CountryInSalesChannelAssociation()
                        {
                            CountryId = countryId,
                            SalesChannelId = salesChannelId
                        });
                        result = (await insertQuery.ExecuteAsync() > 0);
                    }
                }

                if (countryIdsToDelete?.Count() > 0)
                {
                    var idsToDeleteString = string.Join(",", countryIdsToDelete);
                    if (result)
                    {
                        result = (await db.CountriesInSalesChannels.FullQuery(
                                $"delete from countries_salesChannels where countryId in ({idsToDeleteString}) and salesChannelId = @salesChannelId")
                            .Params(new { salesChannelId })
                            .ExecuteAsync() > 0);
                    }
                }

                if (result == true)
                {
                    transaction.Commit();
                    return await GetEnabledCountriesBySalesChannelAsync(salesChannelId, true);
                }
            }
        }

        return new CountryCollection();
    }

    /// <summary>
    /// Applies the same reconciliation to ShippingMethods_Countries, storing isExclusion on every
    /// inserted link and applying it to kept links whose flag differs. After a successful call with
    /// isExclusion true, every remaining link is an exclusion. The returned list is therefore
    /// empty, because GetEnabledCountriesByShippingMethodAsync drops excluded links.
    /// </summary>
    public static async Task<CountryCollection> AssociateCountryToShippingMethodAsync(
        long shippingMethodId,
        long[] countryIds,
        bool isExclusion = false)
    {
        if (shippingMethodId > 0 && countryIds?.Length >= 0)
        {
            using (DbCentre db = new DbCentre())
            using (System.Data.IDbTransaction transaction = await db.GetDbTransactionAsync())
            {
                var enabledCountries = await db.CountriesInShippingMethods.Query()
                    .Where("shippingMethodId = @shippingMethodId")
                    .Params(new { shippingMethodId })
                    .FetchAsync<CountryInShippingMethodAssociation, CountryInShippingMethodAssociationCollection>() ??
                                       [];
                var countryIdsToAdd = countryIds?
                    .Where(item => enabledCountries.Count(c => c.CountryId == item) <= 0);
                var countryIdsToDelete = enabledCountries?
                    .Where(item => countryIds?.Count(c => c == item.CountryId) <= 0)?
                    .Select(item => item.CountryId);
                // Example: an existing link to country 5 with IsExclusion false and a request of
                // {5} with isExclusion true puts 5 here. Requested countries whose flag already
                // matches are not touched.
                var countryIdsToUpdate = enabledCountries?
                    .Where(item => countryIds?.Count(c => c == item.CountryId) > 0 && item.IsExclusion != isExclusion)?
                    .Select(item => item.CountryId);
                bool result = true;
                if (countryIdsToAdd is not null && countryIdsToAdd.Count() > 0)
                {
                    foreach (var countryId in countryIdsToAdd)
                    {
                        if (result == false) continue;
                        var insertQuery = db.CountriesInShippingMethods.Insert(new CountryInShippingMethodAssociation()
                        {
                            CountryId = countryId,
                            ShippingMethodId = shippingMethodId,
                            IsExclusion = isExclusion
                        });
                        result = (await insertQuery.ExecuteAsync() > 0);
                    }
                }

                if (countryIdsToDelete?.Count() > 0)
                {
                    var idsToDeleteString = string.Join(",", countryIdsToDelete);
                    if (result)
                    {
                        result = (await db.CountriesInSites.FullQuery(
                                $"delete from shippingMethods_Countries where countryId in ({idsToDeleteString}) and shippingMethodId = @shippingMethodId")
                            .Params(new { shippingMethodId })
                            .ExecuteAsync() > 0);
                    }
                }
                
                if (countryIdsToUpdate?.Count() > 0)
                {
                    var idsToDeleteString = string.Join(",", countryIdsToUpdate);
                    if (result)
                    {
                        // Runs after the inserts and deletes, and only if both succeeded. Zero
                        // updated rows also blocks the commit.
                        result = (await db.CountriesInShippingMethods.FullQuery(
                                $"update shippingMethods_Countries set isExclusion=@isExclusion where countryId in ({idsToDeleteString}) and shippingMethodId = @shippingMethodId")
                            .Params(new { shippingMethodId, isExclusion })
                            .ExecuteAsync() > 0);
                    }
                }

                if (result == true)
                {
                    transaction.Commit();
                    // Rereads with skipCache true; the returned list leaves out links saved as
                    // exclusions.
                    return await GetEnabledCountriesByShippingMethodAsync(shippingMethodId, true);
                }
            }
        }

        return new CountryCollection();
    }
}
