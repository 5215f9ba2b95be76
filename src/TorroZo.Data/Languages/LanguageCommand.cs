/*
 * Reads and replaces the set of languages enabled for a site or an account, where only languages
 * with status 10 count. The two read methods first try the platform index under a key built from
 * the site or account id. On a miss they query the database through the link table and write the
 * result back to the index in the background. The two associate methods bring the link rows in
 * line with a requested id list inside one transaction, then reload with skipCache true so the
 * returned list comes from the database and the index is refreshed.
 */
using TorroZo.Common.Directory;
using TorroZo.Data.Languages.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Languages;

public class LanguageCommand
{
    /// <summary>
    /// Reads straight from the database with no index lookup, returning every language whose status
    /// is 10.
    /// </summary>
    public static async Task<LanguageCollection> GetAllLanguagesInSystemAsync()
    {
        using var db = new DbCentre();
        return await db.Languages.Query("status = 10").FetchAsync<Language, LanguageCollection>();
    }

    public static async Task<LanguageCollection> GetEnabledLanguagesBySiteAsync(long siteId, bool skipCache = false)
    {
        // Starts as an empty collection so a non-positive siteId returns empty rather than null,
        // before any index or database access.
        LanguageCollection languages = [];
        if (siteId <= 0) return languages;
        if (!skipCache)
        {
            languages = await PlatformIndex
                .GetFromIndexAsync<Language, LanguageCollection>(LanguageCollection
                    .GetLanguagesBySiteIndexId(siteId));
            // Only null counts as an index miss; an empty collection found in the index is
            // returned as is, without touching the database.
            if (languages is not null) return languages;
        }

        using var db = new DbCentre();
        // The subquery limits results to languages linked to this site in Languages_Sites, so a
        // status-10 language with no link row is left out.
        var condition = "status = 10 and Id in (SELECT LanguageId FROM Languages_Sites WHERE SiteId=@siteId)";
        languages = await db.Languages.Query(condition)
            .Params(new { siteId }).FetchAsync<Language, LanguageCollection>();
        // Count >= 0 is true for any non-null collection, so an empty result is indexed too and
        // later reads hit the index; the caller does not await the index write.
        if (languages?.Count >= 0)
            ThreadUtils
                .RunInBackgroundAndForget(PlatformIndex.IndexItAsync(languages, LanguageCollection.GetLanguagesBySiteIndexId(siteId)));
        return languages;
    }

    public static async Task<LanguageCollection> GetEnabledLanguagesByAccountAsync(long accountId,
        bool skipCache = false)
    {
        // Follows the same index-then-database path as the site variant, keyed by account id and
        // joined through Languages_Accounts.
        LanguageCollection languages = [];
        if (accountId <= 0) return languages;
        if (!skipCache)
        {
            languages = await PlatformIndex
                .GetFromIndexAsync<Language, LanguageCollection>(LanguageCollection
                    .GetLanguagesByAccountIndexId(accountId));
            if (languages is not null) return languages;
        }

        using var db = new DbCentre();
        var condition = "status = 10 and Id in (SELECT LanguageId FROM Languages_Accounts WHERE AccountId=@AccountId)";
        languages = await db.Languages.Query(condition)
            .Params(new { AccountId = accountId })
            .FetchAsync<Language, LanguageCollection>();
        // As in the site variant, any non-null result, even empty, is written to the index without
        // being awaited.
        if (languages?.Count >= 0)
            ThreadUtils
                .RunInBackgroundAndForget(PlatformIndex.IndexItAsync(languages,
                    LanguageCollection.GetLanguagesByAccountIndexId(accountId)));
        return languages;
    }

    /// <summary>
    /// Makes the site's links match languageIds exactly: a null list returns empty, while an empty
    /// array removes every link for the site.
    /// </summary>
    public static async Task<LanguageCollection> AssociateLanguageToSiteAsync(long siteId, long[]? languageIds)
    {
        if (siteId > 0 && languageIds?.Length >= 0)
        {
            using var db = new DbCentre();
            // The read of current links, the inserts and the delete share this transaction; if
            // opResult ends false the commit is never reached and the transaction is disposed
            // uncommitted.
            using var transaction = await db.GetDbTransactionAsync();
            var dbEnabledLanguages = await db.LanguagesInSites.Query("siteId = @siteId")
                .Params(new { siteId })
                .FetchAsync<SiteLanguageAssociation, SiteLanguageAssociationCollection>();
            var enabledLanguages = dbEnabledLanguages ?? [];
            // Both id sets are lazy queries over the fetched rows. Example: stored links {1, 2}
            // and requested {2, 3} give 3 to add and 1 to delete.
            var languagesIdsToAdd = languageIds?
                .Where(item => enabledLanguages.Count(c => c.LanguageId == item) <= 0);
            var languagesIdsToBeDeleted = enabledLanguages?
                .Where(item => languageIds?.Count(c => c == item.LanguageId) <= 0)
                .Select(item => item.LanguageId);
            var opResult = true;
            if (languagesIdsToAdd is not null && languagesIdsToAdd.Count() > 0)
                foreach (var languageId in languagesIdsToAdd)
                    if (opResult)
                    {
                        opResult = await db.LanguagesInSites.Insert(new SiteLanguageAssociation
                            {
                                LanguageId = languageId, SiteId = siteId
                            }, null, null, false)
                            .ExecuteAsync() > 0;
                    }

            if (languagesIdsToBeDeleted?.Count() > 0)
            {
                // The ids are longs joined by commas into the IN list, so deleting languages 1 and
                // 4 produces "1,4".
                var ids = string.Join(",", languagesIdsToBeDeleted);
                // The delete runs only if every insert succeeded, and it also sets opResult false
                // when it removes no rows.
                if (opResult)
                    opResult = await db.LanguagesInSites
                        .FullQuery($"delete from languages_sites where languageId in ({ids}) and siteId = @siteId")
                        .Params(new { siteId })
                        .ExecuteAsync() > 0;
            }

            // Commits even when nothing needed adding or deleting, because opResult starts true.
            if (opResult)
            {
                transaction.Commit();
                return await GetEnabledLanguagesBySiteAsync(siteId, true);
            }
        }

        // Invalid input and a failed write both end here, so an empty result cannot be told apart
        // from a site with no languages.
        return [];
    }

    public static async Task<LanguageCollection> AssociateLanguageToAccountAsync(long accountId, long[]? languageIds)
    {
        // Same input rule as the site variant: a non-positive accountId or a null list returns
        // empty; an empty array clears every account link.
        if (accountId <= 0 || !(languageIds?.Length >= 0)) return [];
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        var dbEnabledLanguages = await db.LanguagesInAccounts.Query("accountId = @accountId")
            .Params(new { accountId })
            .FetchAsync<AccountLanguageAssociation, AccountLanguageAssociationCollection>();
        var enabledLanguages = dbEnabledLanguages ?? new AccountLanguageAssociationCollection();
        var languagesIdsToAdd = languageIds?
            .Where(item => enabledLanguages.Count(c => c.LanguageId == item) <= 0);
        var languagesIdsToBeDeleted = enabledLanguages?
            .Where(item => languageIds?.Count(c => c == item.LanguageId) <= 0)
            .Select(item => item.LanguageId);
        var opResult = true;
        if (languagesIdsToAdd is not null && languagesIdsToAdd.Count() > 0)
            foreach (var languageId in languagesIdsToAdd)
                if (opResult)
                {
                    opResult = await db.LanguagesInAccounts.Insert(new AccountLanguageAssociation
                        {
                            LanguageId = languageId, AccountId = accountId
                        }, null, null, false)
                        .ExecuteAsync() > 0;
                }

        // The delete is skipped if an insert has already failed, and it counts as failed if it
        // removes no rows.
        if (languagesIdsToBeDeleted?.Count() > 0)
        {
            var ids = string.Join(",", languagesIdsToBeDeleted);
            if (opResult)
                opResult = await db.LanguagesInAccounts
                    .FullQuery($"delete from languages_accounts where languageId in ({ids}) and accountId = @accountId")
                    .Params(new { accountId })
                    .ExecuteAsync() > 0;
        }

        if (opResult)
        {
            transaction.Commit();
            // The reload bypasses the index so the committed links are read back and re-indexed.
            return await GetEnabledLanguagesByAccountAsync(accountId, true);
        }

        return [];
    }
}
