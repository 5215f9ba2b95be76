/*
 * Checks message template creation, update and deletion, plus two listing paths. Positional paging
 * takes an account and optional site or status. The query-object search takes keywords and a sort
 * order. Each test uses a random account. The last test checks that a failed update leaves no
 * database transaction open.
 */
using TorroZo.Common.Messaging;
using TorroZo.Data.Messaging;

namespace TorroZo.Data.Tests.Workflows;

[Collection("db")]
public class MessageTemplateCommandTests
{
    /// <summary>
    /// Every template is tied to the "order-placed" action. Sender 0 and a null title are the
    /// defaults.
    /// </summary>
    private static Task<TorroZoMessageTemplate> Create(long account, string name, long? site = null,
        EntityStatus status = EntityStatus.Active, long sender = 0, string title = null) =>
        MessageTemplateCommand.CreateNewTemplateAsync(new TorroZoMessageTemplate
        {
            AccountId = account, Status = status, SystemDefinedActionId = "order-placed", SiteId = site,
            Name = name, MessageSenderId = sender, MessageTitle = title
        });

    [Fact]
    public async Task Templates_are_created_listed_renamed_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var first = await Create(account, "Order placed");
        var second = await Create(account, "Order placed again");

        var listed = await MessageTemplateCommand.GetTemplatesAsync(0, 10, account);
        // Newest first: second, created later, comes before first.
        Assert.Equal([second.Id, first.Id], listed.Select(t => t.Id));
        Assert.Equal("Order placed", listed[1].Name);

        first.Name = "Thank you";
        await MessageTemplateCommand.UpdateTemplateAsync(first);
        Assert.Equal("Thank you", (await MessageTemplateCommand.GetTemplateByIdAsync(first.Id)).Name);
        Assert.True(await MessageTemplateCommand.DeleteTemplateAsync(second.Id));
        Assert.Equal([first.Id], (await MessageTemplateCommand.GetTemplatesAsync(0, 10, account)).Select(t => t.Id));
    }

    [Fact]
    public async Task A_template_for_no_action_and_no_task_is_refused()
    {
        // A template with only an account, and neither an action nor a task, is refused.
        Assert.Null(await MessageTemplateCommand.CreateNewTemplateAsync(new TorroZoMessageTemplate { AccountId = 1 }));
    }

    [Fact]
    public async Task A_site_gets_its_own_template_before_the_general_one_and_pages_count_all()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var general = await Create(account, "General");
        var mine = await Create(account, "Mine", site: 5);
        await Create(account, "Other site", site: 6);
        var inactive = await Create(account, "Off", status: EntityStatus.Inactive);

        // Site 5 sees its own template on page 0 and the general one on page 1. The total of 2
        // excludes site 6's and the inactive one.
        var page = await MessageTemplateCommand.GetTemplatesAsync(0, 1, account, siteId: 5);
        Assert.Equal([mine.Id], page.Select(t => t.Id));
        Assert.Equal(2, page.TotalRecordsCount);
        Assert.Equal([general.Id], (await MessageTemplateCommand.GetTemplatesAsync(1, 1, account, siteId: 5)).Select(t => t.Id));
        // The status filter returns only the inactive template.
        var off = await MessageTemplateCommand.GetTemplatesAsync(0, 10, account, status: EntityStatus.Inactive);
        Assert.Equal([inactive.Id], off.Select(t => t.Id));
        // For site 5 and this action, the site's own template is picked over the general one.
        Assert.Equal(mine.Id, (await MessageTemplateCommand.GetTemplateAsync(account, 5, systemDefinedActionId: "order-placed")).Id);
    }

    [Fact]
    public async Task A_search_finds_the_templates_of_the_account_senders_by_name_or_title_in_any_case()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        // All templates below are tied to this sender, since the search covers templates of the
        // account's senders.
        var sender = await MessageSenderCommand.CreateNewMessageSenderAsync(new TorroZoMessageSender
            { AccountId = account, Status = EntityStatus.Active });
        var byName = await Create(account, "Welcome", sender: sender.Id);
        var byTitle = await Create(account, "Signup", sender: sender.Id, title: "A warm WELCOME",
            status: EntityStatus.Inactive);
        await Create(account, "Welcome back", sender: sender.Id, status: EntityStatus.Deleted);
        await Create(account, "Invoice", sender: sender.Id);

        // The lowercase keyword matches name "Welcome" and title "A warm WELCOME" regardless of
        // case. The inactive byTitle is kept, while Deleted "Welcome back" and non-matching
        // "Invoice" are not. byTitle comes first as the newer one.
        var found = await MessageTemplateCommand.GetTemplatesAsync(new TorroZoMessageTemplateQuery
            { AccountId = account, NameKeywords = "welcome", PageSize = 10 });
        Assert.Equal([byTitle.Id, byName.Id], found.Select(t => t.Id));
        Assert.Equal(2, found.TotalRecordsCount);
    }

    [Fact]
    public async Task A_search_is_sorted_as_asked()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var sender = await MessageSenderCommand.CreateNewMessageSenderAsync(new TorroZoMessageSender
            { AccountId = account, Status = EntityStatus.Active });
        var beta = await Create(account, "Beta", sender: sender.Id);
        var alpha = await Create(account, "Alpha", sender: sender.Id);
        var gamma = await Create(account, "Gamma", sender: sender.Id);

        // "Name asc" with page size 2 returns Alpha and Beta, and the total still counts all 3.
        var found = await MessageTemplateCommand.GetTemplatesAsync(new TorroZoMessageTemplateQuery
            { AccountId = account, Sort = "Name asc", PageSize = 2 });
        Assert.Equal([alpha.Id, beta.Id], found.Select(t => t.Id));
        Assert.Equal(3, found.TotalRecordsCount);
        // Without Sort the default order is newest first: gamma, then alpha.
        Assert.Equal([gamma.Id, alpha.Id], (await MessageTemplateCommand.GetTemplatesAsync(
            new TorroZoMessageTemplateQuery { AccountId = account, PageSize = 2 })).Select(t => t.Id));
    }

    [Fact]
    public async Task Updating_a_missing_template_leaves_no_transaction_open()
    {
        using var db = new DbCentre();
        // Counts this database's sessions that PostgreSQL's pg_stat_activity shows as idle inside
        // a transaction.
        const string open = "select count(*) from pg_stat_activity where datname = current_database() and state = 'idle in transaction'";
        var before = await db.ExecuteScalarAsync<long>(open);

        // No template has id long.MaxValue, so the update returns null. The idle-in-transaction
        // count must match the count taken before. Tests in the "db" collection do not run in
        // parallel, so other tests do not shift it.
        Assert.Null(await MessageTemplateCommand.UpdateTemplateAsync(new TorroZoMessageTemplate
            { Id = long.MaxValue, AccountId = 1, SystemDefinedActionId = "order-placed" }));
        Assert.Equal(before, await db.ExecuteScalarAsync<long>(open));
    }
}
