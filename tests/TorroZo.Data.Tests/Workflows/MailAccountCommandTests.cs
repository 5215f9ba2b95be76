/*
 * Checks which mail accounts a user may use, which accounts are due for a spam report, and lookups
 * by domain and id. Rows are inserted straight into the database, and the commands under test only
 * read them, except for the spam report refresh. Results are cut down to this test's ids wherever
 * the query is not scoped to a random account or domain.
 */
using TorroZo.Common.Messaging;
using TorroZo.Data.Messaging;

namespace TorroZo.Data.Tests.Workflows;

[Collection("db")]
public class MailAccountCommandTests
{
    /// <summary>
    /// Inserts directly through DbCentre and returns the new row id. The integrated user id is
    /// fixed at 1.
    /// </summary>
    private static async Task<long> Add(long account, long? owner, long? shared = null, long domain = 0,
        EntityStatus status = EntityStatus.Active, bool external = false)
    {
        using var db = new DbCentre();
        return await db.MailAccounts.Insert(new MailAccount
        {
            OwnerAccountId = account, OwnerUserId = owner, SharedUserId = shared, AssociatedDomainId = domain,
            Status = status, IsExternalAccount = external, IntegratedMailAccountUserId = 1
        }).ExecuteInsertAsync();
    }

    [Fact]
    public async Task A_user_gets_own_shared_and_unowned_mail_accounts_and_a_spam_report_date_is_refreshed()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        // mine is owned by user 5, shared is owned by user 6 but shared with 5, and unowned has no
        // owning user.
        var (mine, shared, unowned) = (await Add(account, 5), await Add(account, 6, 5), await Add(account, null));
        // Owned by user 6 and not shared, so user 5 must not see it.
        await Add(account, 6);
        var authorized = await MailAccountCommand.GetAuthorizedMailAccountsAsync(account, 5);
        Assert.Equal([mine, shared, unowned], authorized.Select(m => m.Id).Order());

        // The refreshed date falls within the last minute, so mine is no longer due for a cutoff
        // of one minute ago. shared and unowned, never reported, still are.
        var refreshed = await MailAccountCommand.RefreshMailAccountSpamReportDateAsync(mine);
        Assert.True(refreshed.LastSpamReportSentOnUtc > DateTime.UtcNow.AddMinutes(-1));
        var due = (await MailAccountCommand.GetMailAccountsForSpamReportAsync(DateTime.UtcNow.AddMinutes(-1))).Select(m => m.Id);
        // The due query spans every account, so the result is cut down to this test's three ids
        // before comparing.
        Assert.Equal([shared, unowned], due.Where(new[] { mine, shared, unowned }.Contains).Order());
    }

    [Fact]
    public async Task No_user_or_no_id_finds_no_mail_account()
    {
        // User id 0 yields an empty list, and id 0 yields null.
        Assert.Empty(await MailAccountCommand.GetAuthorizedMailAccountsAsync(1, 0));
        Assert.Null(await MailAccountCommand.GetMailAccountAsync(0));
    }

    [Fact]
    public async Task A_domain_lists_its_accounts_by_status_and_only_active_internal_ones_get_spam_reports()
    {
        var (account, domain) = (Random.Shared.NextInt64(1, long.MaxValue), Random.Shared.NextInt64(1, long.MaxValue));
        var active = await Add(account, 1, domain: domain);
        var external = await Add(account, 1, domain: domain, external: true);
        var off = await Add(account, 1, domain: domain, status: EntityStatus.Inactive);

        // The status list contains Active only, so the external account is listed but the inactive
        // one is not.
        var listed = await MailAccountCommand.GetMailAccountsByDomainIdAsync(domain, [EntityStatus.Active]);
        Assert.Equal([active, external], listed.Select(m => m.Id).Order());
        // An inactive account is not returned by id either.
        Assert.Null(await MailAccountCommand.GetMailAccountAsync(off));
        var due = await MailAccountCommand.GetMailAccountsForSpamReportAsync(DateTime.UtcNow);
        // The external account is active yet excluded from spam reports, as is the inactive one.
        Assert.Equal([active], due.Select(m => m.Id).Where(new[] { active, external, off }.Contains));
    }
}
