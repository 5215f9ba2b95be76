/*
 * Reads and writes platform-wide and per-account currencies using a cache-aside pattern. Each read
 * tries PlatformIndex first unless skipCache is set, falls back to a DbCentre query, and then
 * writes the result back into the index. CreateOrUpdateAccountCurrency inserts or updates a
 * Currencies_Accounts row inside a transaction and refuses a second active base currency for an
 * account. After that write it re-reads the row with skipCache, indexes it, and refreshes the
 * account's cached list in the background through GetAccountCurrenciesAsync. The methods share no
 * state other than the index and the database.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Directory;
using TorroZo.Restme.Dapper;
using static TorroZo.OeCore.Presets;

namespace TorroZo.Data;

public class CurrencyCommand
{
    /// <summary>
    /// Returns the active, system-defined currencies; with skipCache the index lookup is skipped,
    /// so globalCurrencies starts as null and the database query always runs.
    /// </summary>
    public static async Task<CurrencyCollection> GetTorroZoGlobalCurrenciesAsync(bool skipCache = false)
    {
        CurrencyCollection? globalCurrencies = 
            skipCache ? null : await PlatformIndex
                .GetFromIndexAsync<Currency, CurrencyCollection>(CurrencyCollection.GetTorroZoGlobalCurrenciesIndexId());
        // A non-null index hit returns at once; a null from the index falls through to the
        // database.
        if (globalCurrencies is not null)
        {
            return globalCurrencies;
        }
        using DbCentre db = new DbCentre();
        globalCurrencies = await db.Currencies
            .Query("status=@Status and systemDefined = 1")
            .Params(new { Status = EntityStatus.Active })
            .FetchAsync<Currency, CurrencyCollection>();
        // Only a non-empty result is written back, so an empty fetch is never cached and the next
        // call queries again; the write runs fire-and-forget, so the caller does not wait for it.
        if (globalCurrencies?.Count > 0)
        {
            ThreadUtils.RunInBackgroundAndForget(
                PlatformIndex.IndexItAsync<Currency, CurrencyCollection>(globalCurrencies,
                    CurrencyCollection.GetTorroZoGlobalCurrenciesIndexId()));
        }
        
        return globalCurrencies;
    }

    /// <summary>
    /// The index is consulted only for the default request shape (active status, fiat only,
    /// skipCache false); any other status or fiatCurrencyOnly=false goes straight to the database.
    /// </summary>
    public static async Task<AccountCurrencyCollection> GetAccountCurrenciesAsync(long accountId,
                                                                              EntityStatus? status = EntityStatus.Active, bool fiatCurrencyOnly = true, bool skipCache = false)
    {
        // Starts empty so that an accountId of zero or less returns an empty, non-null collection
        // without any lookup.
        AccountCurrencyCollection accountCurrencies = [];
        if (accountId > 0)
        {
            if (!skipCache && status == EntityStatus.Active && fiatCurrencyOnly)
            {
                accountCurrencies = await PlatformIndex
                    .GetFromIndexAsync<AccountCurrency, AccountCurrencyCollection>(accountId);
                // Any non-null index result returns here, even an empty one; only a null result
                // falls through to the database.
                if (accountCurrencies?.Count >= 0)
                {
                    return accountCurrencies;
                }
            }
            using DbCentre db = new DbCentre();
            // The filter always starts with the account; for example, status Active with
            // fiatCurrencyOnly true gives " accountId=@AccountId and status=@EntityStatus and
            // currencyType = 0".
            string query = " accountId=@AccountId";
            // A null status drops the status condition, so rows of every status are returned.
            if (status.HasValue)
            {
                query += " and status=@EntityStatus";
            }

            if (fiatCurrencyOnly)
            {
                query += " and currencyType = 0";
            }
            // EntityStatus is always supplied, falling back to Active when status is null even
            // though the query then does not use it; results are ordered by name.
            accountCurrencies = await db.CurrenciesInAccounts
                .Query<AccountCurrency, CurrencyInAccount>(query, "name asc")
                .Params(new { EntityStatus = status ?? EntityStatus.Active, AccountId = accountId })
                .FetchAsync<AccountCurrency, AccountCurrencyCollection>();
            // Only a default-shaped result is written back, so filtered variants never replace the
            // cached list; this still runs when skipCache is true, which is how
            // CreateOrUpdateAccountCurrency refreshes the cache.
            if (status == EntityStatus.Active && fiatCurrencyOnly)
            {
                ThreadUtils.RunInBackgroundAndForget(
                    PlatformIndex.IndexItAsync<AccountCurrency, AccountCurrencyCollection>(accountCurrencies, 
                        AccountCurrencyCollection.GetAccountCurrencyIndexId(accountId)));
            }

        }

        return accountCurrencies;
    }

    /// <summary>
    /// Pass accountCurrency instance with AccountId and CurrencyId
    /// </summary>
    /// <param name="accountCurrency"></param>
    /// <returns></returns>
    public static async Task<AccountCurrency?> CreateOrUpdateAccountCurrency(AccountCurrency? accountCurrency)
    {
        // Stays null on every failure path: invalid input, a base-currency conflict, zero affected
        // rows, or a caught exception.
        AccountCurrency? result = null;
        // accountCurrency.Id is used as the currency id in the new row, so both it and AccountId
        // must be positive.
        if (accountCurrency is not null && accountCurrency.AccountId > 0 && accountCurrency.Id > 0)
        {
            // Status is forced to Active before being copied into the row, so an update also
            // reactivates an inactive association.
            accountCurrency.Status = EntityStatus.Active;
            using DbCentre db = new DbCentre();
            using System.Data.IDbTransaction transaction = await db.GetDbTransactionAsync();
            // The base check, the existence check and the write all share this transaction, and a
            // commit happens only after a successful write.
            try
            {
                CurrencyInAccount newAssociation = new CurrencyInAccount()
                {
                    AccountId = accountCurrency.AccountId,
                    CurrencyId = accountCurrency.Id,
                    ExchangeRateToBaseCurrency = accountCurrency.ExchangeRateToBaseCurrency,
                    IsBaseCurrency = accountCurrency.IsBaseCurrency,
                    LastUpdatedByAccountOnUtc = accountCurrency.LastUpdatedByAccountOnUtc,
                    Status = accountCurrency.Status
                };
                // For example, if the account's active base currency is 5, passing currency 7 as
                // base throws, while passing 5 again proceeds as an update; a missing row yields
                // 0, so no conflict is raised.
                if (newAssociation.IsBaseCurrency)
                {
                    long existingBaseCurrencyId = await db.ExecuteScalarAsync<long>(
                        "select currencyId from Currencies_Accounts where accountId = @AccountId and isBaseCurrency = 1 and status = @EntityStatus",
                        new { newAssociation.AccountId, EntityStatus = EntityStatus.Active });
                    if (existingBaseCurrencyId > 0 && existingBaseCurrencyId != newAssociation.CurrencyId)
                    {
                        // Caught below, logged as a logic conflict and rolled back, so the caller
                        // only sees a null result.
                        throw new TorroZoDbException("Account has already been assigned with a base currency.",
                            LogEventIds.General.BusinessLogicCustomErrorId,
                            LogEventIds.General.BusinessLogicCustomErrorName);
                    }
                }

                // The count ignores status, so an existing inactive association is updated rather
                // than duplicated.
                if (await db.ExecuteScalarAsync<int>(
                        "select count(currencyId) from Currencies_Accounts where accountId = @AccountId and currencyId = @CurrencyId",
                        new
                        {
                            newAssociation.AccountId,
                            newAssociation.CurrencyId
                        })> 0)
                {
                    //Means exist , update instead
                    newAssociation.LastUpdatedByAccountOnUtc = DateTime.UtcNow;
                    
                    // The commit and the re-read happen only when at least one row changed;
                    // otherwise the transaction is left uncommitted and result stays null.
                    if (await db.CurrenciesInAccounts
                        .Update(newAssociation, "accountId = @AccountId and currencyId = @CurrencyId")
                        .Params(
                            new
                            {
                                newAssociation.AccountId,
                                newAssociation.CurrencyId
                            })
                        .ExecuteAsync() > 0)
                    {
                        transaction.Commit();
                        // skipCache true makes the returned value come from the database rather
                        // than from a possibly stale index entry.
                        result = await GetAccountCurrencyAsync(newAssociation.AccountId, newAssociation.CurrencyId, true);
                    }
                }
                else
                {
                    // The insert returns the new row's id, and a value of zero or less is treated
                    // as failure with no commit.
                    long newlyInsertedCurrencyInAccountId = await db.CurrenciesInAccounts
                        .Insert(newAssociation)
                        .ExecuteInsertAsync();
                    RestmeDb.Logger?.LogDebug("Creating new currencyInAccount and returned : " +
                                              newlyInsertedCurrencyInAccountId);
                    //Means not exist, create new
                    if (newlyInsertedCurrencyInAccountId > 0)
                    {
                        transaction.Commit();
                        result = await GetAccountCurrencyAsync(newAssociation.AccountId, newAssociation.CurrencyId, true);
                    }
                }
            }
            catch (TorroZoDbException e)
            {
                // Base-currency conflicts are logged under the logic-conflict event.
                RestmeDb.Logger?.LogError(LogEventIds.Database.LogicConflicts, e, e.Message);
                transaction.Rollback();;
            }
            catch (Exception e)
            {
                // Every other exception is logged under the insert-error event, including failures
                // on the update path.
                RestmeDb.Logger?.LogError(LogEventIds.Database.InsertError, e, e.Message);
                transaction.Rollback();;
            }
            // Runs only after a commit and a successful re-read; this indexing is awaited, unlike
            // the list refresh below.
            if (result?.Id > 0)
            {
                await PlatformIndex.IndexItAsync<AccountCurrency>(result);
            }

            if (result?.AccountId > 0)
            {
                // Re-queries the active fiat list with skipCache, whose own write-back refreshes
                // the cached list in the background.
                ThreadUtils.RunInBackgroundAndForget(
                    GetAccountCurrenciesAsync(result.AccountId, skipCache: true));
            }
        }

        return result;
    }

    /// <summary>
    /// The cache is keyed by currencyId alone, so a hit is accepted only if its AccountId matches;
    /// for example, a cached entry for account 3 does not satisfy a request for account 4, which
    /// then goes to the database.
    /// </summary>
    public static async Task<AccountCurrency?> GetAccountCurrencyAsync(long accountId, long currencyId,
        bool skipCache = false)
    {
        AccountCurrency? result = null;
        if (accountId > 0 && currencyId > 0)
        {
            if (skipCache == false)
            {
                result = await PlatformIndex.GetFromIndexAsync<AccountCurrency>(currencyId);
                if (result?.AccountId == accountId)
                {
                    return result;
                }
            }
            using DbCentre db = new DbCentre();
            // The database lookup filters on accountId and on the id column, with currencyId
            // passed as the id value.
            result = await db.CurrenciesInAccounts
                .Query<AccountCurrency, CurrencyInAccount>("accountId = @AccountId and id = @CurrencyId")
                .Params(new { AccountId = accountId, CurrencyId = currencyId })
                .FetchAsync<AccountCurrency>();
            // Only a row belonging to the requested account is indexed; a miss returns null and
            // leaves the index untouched.
            if (result?.AccountId == accountId)
            {
                await PlatformIndex.IndexItAsync(result);
            }
        }

        return result;
    }
}
