/*
 * Reads mail accounts from the MailAccounts table, filtered by owner account and user, by
 * associated domain or by id, and supports a spam-report cycle. GetMailAccountsForSpamReportAsync
 * selects accounts whose last report date is at or before a checkpoint.
 * RefreshMailAccountSpamReportDateAsync then stamps one account with the current UTC time inside a
 * transaction. Each method opens and disposes its own DbCentre, so no connection state is shared
 * between calls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Messaging;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Messaging;

public class MailAccountCommand
{
    public static async Task<MailAccountCollection> GetAuthorizedMailAccountsAsync(long accountId, long userId,
        bool skipCache = false)
    {
        var result = new MailAccountCollection();
        // Non-positive ids give an empty collection rather than null, so callers can enumerate the
        // result without a null check.
        if (accountId <= 0 || userId <= 0) return result;
        using var db = new DbCentre();
        var whereClause = " OwnerAccountId = @accountId";
        // A row passes when OwnerUserId is null or equals the user, or when SharedUserID equals
        // the user; with userId 5, owners null or 5 and shared user 5 all match.
        if (userId > 0) whereClause += " and (ISNULL(OwnerUserId, @userId)=@userId or SharedUserID = @userId)";
        result = await db.MailAccounts.Query(whereClause).Params(new { accountId, userId })
            .FetchAsync<MailAccount, MailAccountCollection>();
        // The fetched collection is handed to PlatformIndex together with the key built by
        // MailAccount.GetAuthorizedMailAccounts for this account and user pair.
        await PlatformIndex.IndexItAsync(result, MailAccount.GetAuthorizedMailAccounts(accountId, userId));
        return result;
    }

    public static async Task<MailAccountCollection> GetMailAccountsByDomainIdAsync(long domainId,
        EntityStatus[] statuses = null)
    {
        var result = new MailAccountCollection();
        if (domainId <= 0) return result;
        using DbCentre db = new DbCentre();
        var whereClause = " AssociatedDomainId = @domainId";
        // Statuses are cast to their integer values and written into an IN list; two statuses
        // valued 10 and 20 give " and status in (10,20)". With no statuses, every status matches.
        if (statuses?.Length > 0)
            whereClause += " and status in (" + string.Join(",", statuses.Select(c => (int)c)) + ")";
        return await db.MailAccounts.Query(whereClause).Params(new { domainId })
            .FetchAsync<MailAccount, MailAccountCollection>();
    }

    public static async Task<MailAccount> GetMailAccountAsync(long mailAccountId)
    {
        if (mailAccountId <= 0) return null;
        using DbCentre db = new DbCentre();
        // Only rows with status 10 are returned, so an account with another status is not found by
        // id here.
        return await db.MailAccounts.Query("Id = @mailAccountId and status = 10").Params(new { mailAccountId })
            .FetchAsync<MailAccount>();
    }

    public static async Task<MailAccountCollection> GetMailAccountsForSpamReportAsync(DateTime lastCheckpoint)
    {
        using DbCentre db = new DbCentre();
        var whereClause = " status = 10 and isExternalAccount = 0 and IntegratedMailAccountUserId is not null";
        // An invalid checkpoint, as judged by IsValidSqlDateTime, is replaced by one day before
        // now, so the query always gets a usable parameter.
        if (!lastCheckpoint.IsValidSqlDateTime()) lastCheckpoint = DateTime.UtcNow.AddDays(-1);
        // ISNULL makes an account that has never had a report sent count as due.
        whereClause += " and ISNULL(LastSpamReportSentOnUtc,@lastCheckpoint)<=@lastCheckpoint";
        return await db.MailAccounts
            .Query(whereClause).Params(new { lastCheckpoint })
            .FetchAsync<MailAccount, MailAccountCollection>();
    }

    public static async Task<MailAccount> RefreshMailAccountSpamReportDateAsync(long mailAccountId)
    {
        using DbCentre db = new DbCentre();
        // The read and the update share one transaction; a missing account or an update that
        // touches no rows leaves it uncommitted.
        using var trans = await db.GetDbTransactionAsync();
        var mailAccount = await db.MailAccounts.Query("Id = @mailAccountId").Params(new { mailAccountId })
            .FetchAsync<MailAccount>();

        var success = mailAccount?.Id > 0;
        if (success)
        {
            success = await db.MailAccounts.FullQuery(
                "update MailAccounts set lastSpamReportSentOnUtc = @newDate where id = @mailAccountId")
                .Params(new
                {
                    mailAccountId = mailAccountId,
                    newDate = DateTime.UtcNow
                }).ExecuteAsync() > 0;
        }

        if (success)
        {
            trans.Commit();

            // The reread happens after Commit, so the returned account carries the new report
            // date.
            return await db.MailAccounts
                .Query("Id = @mailAccountId").Params(new { mailAccountId })
                .FetchAsync<MailAccount>();
        }

        // Null means either the account was not found or the update changed nothing.
        return null;
    }
}
