/*
 * Static data-access helpers for account rows, each opening its own DbCentre and disposing it when
 * done. A read by id goes to PlatformIndex first unless skipCache is set. Otherwise it falls back
 * to the Accounts table and writes the fetched row back into the index. Create and update both
 * finish by re-reading the row with skipCache true, so callers get the stored values and the index
 * entry is refreshed. The list query builds its SQL filter from fixed fragments and passes every
 * user value as a parameter.
 */
using TorroZo.Common;
using TorroZo.Common.Accounts;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Accounts;

public class AccountCommand
{
    /// <summary>
    /// Returns active accounts linked through Contacts_Accounts to the contact that Contacts_Users
    /// ties to this user as Creator. The inner subquery is compared with '=', so it expects at most
    /// one such contact per user.
    /// </summary>
    public static async Task<TorroZoAccountCollection?> GetAuthorizedAccountsByUserId(long userId, bool skipCache = false)
    {
        TorroZoAccountCollection? ret=null;
        using (var db = new DbCentre())
        {
            ret = await db.Accounts
                .Query(
                    "id in (select accountId from [Contacts_Accounts] where contactId = (select contactId from [Contacts_Users] where userId=@UserId and EntityAssociationType = @EntityAssociationType) )and [status] =@StatusActive",
                    new { userId, EntityAssociationType = EntityAssociationType.Creator, StatusActive = EntityStatus.Active })
                .FetchAsync<TorroZoAccount, TorroZoAccountCollection>();
        }

        return ret;
    }

    public static async Task<TorroZoAccount?> UpdateAccountAsync(TorroZoAccount account)
    {
        // A null account or an Id of zero or less makes this comparison false, so nothing is
        // written and null is returned.
        if (account?.Id > 0)
        {
            using (var db = new DbCentre())
            {
                // CreatedOnUtc is left out of the UPDATE column list so the stored creation time
                // stays as it is. The Id is added as a separate parameter to bind the WHERE
                // clause.
                var affected = await db.Accounts
                    .Update(account, "id=@Id", excludedColumns: new[] { nameof(TorroZoAccount.CreatedOnUtc) })
                    .AddParams(new { account.Id })
                    .ExecuteAsync();
                if (affected > 0)
                {
                    // Re-reads with skipCache true so the result comes from the database and the
                    // index entry is replaced.
                    return await GetAccountAsync(account.Id, true);
                }
            }
        }

        return null;
    }

    public static async Task<TorroZoAccount?> CreateAccountAsync(TorroZoAccount account)
    {
        // Name must be non-empty and AccountType above zero; otherwise null is returned without
        // touching the database.
        if (account is not null && account.Name.IsNotNullOrEmpty() && account.AccountType > 0)
        {
            // A creation time that IsValidSqlDateTime rejects is replaced with the current UTC
            // time; a valid caller value is kept.
            if (!account.CreatedOnUtc.IsValidSqlDateTime())
            {
                account.CreatedOnUtc = DateTime.UtcNow;
            }

            account.Status = EntityStatus.Active;
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    var newId = await db.Accounts
                        .Insert(account, grabKey: true)
                        .ExecuteInsertAsync();
                    if (newId > 0)
                    {
                        // The commit happens only after a positive Id comes back. Otherwise the
                        // using block disposes the transaction without committing.
                        trans.Commit();
                        return await GetAccountAsync(newId, true);
                    }
                }
            }
        }

        return null;
    }

    public static async Task<TorroZoAccount?> GetAccountAsync(long accountId, bool skipCache = false)
    {
        TorroZoAccount? ret = null;
        // An Id of zero or less returns null without a cache or database lookup.
        if (accountId <= 0)
        {
            return ret;
        }

        if (!skipCache)
        {
            ret = await PlatformIndex.GetFromIndexAsync<TorroZoAccount>(accountId);
            // The cached item is used only if its Id matches the request; a miss or a mismatch
            // falls through to the database.
            if (ret?.Id == accountId)
            {
                return ret;
            }
        }


        using (var db = new DbCentre())
        {
            ret = await db.Accounts
                .Query("Id = @Id", new { Id = accountId })
                .FetchAsync<TorroZoAccount>();
        }

        if (ret?.Id > 0)
        {
            // Only a found row is pushed into PlatformIndex, so a later cached read can hit.
            await PlatformIndex.IndexItAsync(ret, null, null, true, true);
        }


        return ret;
    }

    public static async Task<TorroZoAccountCollection?> FetchAccountsAsync(int pageIndex,
        int pageSize,
        string? nameKeywords = null,
        string? sort = null,
        EntityStatus? status = null,
        TorroZoAccountType? accountType = null,
        bool skipCache = false)
    {
        using (var db = new DbCentre())
        {
            // Seeding the filter with "1=1" lets each optional condition be appended with a
            // leading " and ".
            var filterString = " 1=1";
            var orderString = "";
            string? containsKeywords = null;
            if (nameKeywords.IsNotNullOrEmpty())
            {
                // Keywords are split on spaces and commas, empty pieces are dropped, and the rest
                // are joined with AND. For example, "red, blue sky" becomes "red AND blue AND
                // sky", so the full-text CONTAINS search needs every word in Name.
                containsKeywords = string.Join(" AND ",
                    nameKeywords.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries));
                filterString += " and id in (select id from TorroZoAccounts where CONTAINS(Name, @NameKeywords))";
            }

            if (sort.IsNotNullOrEmpty())
            {
                // Only these fixed keys reach ORDER BY, and an unknown key falls to createdOnUtc
                // desc. With no sort given, orderString stays empty.
                switch (sort.ToLower())
                {
                    case "name_asc":
                        orderString = " name";
                        break;
                    case "name_desc":
                        orderString = " name desc";
                        break;
                    case "accounttype_asc":
                        orderString = " accountType";
                        break;
                    case "accounttype_desc":
                        orderString = " accountType desc";
                        break;
                    case "createdonutc_asc":
                        orderString = " createdOnUtc";
                        break;
                    case "createdonutc_desc":
                    default:
                        orderString = " createdOnUtc desc";
                        break;
                }
            }

            if (status is not null)
            {
                filterString += " and status = @Status";
            }

            if (accountType is not null)
            {
                filterString += " and accountType = @AccountType";
            }

            // All three parameters are always bound; one whose fragment was not appended is simply
            // not referenced.
            filterString = filterString.Trim();
            return await db.Accounts
                .Query(filterString, new
                {
                    Status = status, AccountType = accountType, NameKeywords = containsKeywords
                })
                .Paginated(pageIndex, pageSize, orderString)
                .FetchAsync<TorroZoAccount, TorroZoAccountCollection>();
        }
    }
}
