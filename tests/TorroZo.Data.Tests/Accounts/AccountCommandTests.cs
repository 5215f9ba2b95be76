using TorroZo.Common;
using TorroZo.Common.Accounts;
using TorroZo.Common.Users;
using TorroZo.Data.Accounts;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class AccountCommandTests
{
    private static Task<TorroZoAccount> Create(string name, int type) =>
        AccountCommand.CreateAccountAsync(new TorroZoAccount { Name = name, AccountType = (TorroZoAccountType)type });

    [Fact]
    public async Task Accounts_are_created_found_by_name_and_type_and_renamed()
    {
        var word = "acc" + Guid.NewGuid().ToString("N")[..10];
        var shop = await Create($"{word} Shop", 1);
        var agency = await Create($"{word} Agency", 2);

        var found = await AccountCommand.FetchAccountsAsync(0, 10, word, "name_asc", EntityStatus.Active);
        Assert.Equal([agency.Id, shop.Id], found.Select(a => a.Id));
        Assert.Equal(EntityStatus.Active, found[0].Status);
        var shops = await AccountCommand.FetchAccountsAsync(0, 10, word, accountType: (TorroZoAccountType)1);
        Assert.Equal([shop.Id], shops.Select(a => a.Id));

        shop.Name = $"{word} Store";
        Assert.Equal($"{word} Store", (await AccountCommand.UpdateAccountAsync(shop)).Name);
        Assert.Equal($"{word} Store", (await AccountCommand.GetAccountAsync(shop.Id)).Name);
    }

    [Fact]
    public async Task An_account_without_name_or_type_is_refused()
    {
        Assert.Null(await Create("", 1));
        Assert.Null(await Create("No type", 0));
        Assert.Null(await AccountCommand.GetAccountAsync(0));
    }

    [Fact]
    public async Task Every_keyword_must_be_in_the_name_and_pages_count_all()
    {
        var word = "acc" + Guid.NewGuid().ToString("N")[..10];
        var red = await Create($"{word} red shop", 1);
        var blue = await Create($"{word} blue shop", 1);
        await Create($"{word} red agency", 1);

        Assert.Equal([red.Id], (await AccountCommand.FetchAccountsAsync(0, 10, $"{word} red,shop")).Select(a => a.Id));
        var page = await AccountCommand.FetchAccountsAsync(1, 1, $"{word} shop", "createdonutc_asc");
        Assert.Equal([blue.Id], page.Select(a => a.Id));
        Assert.Equal(2, page.TotalRecordsCount);
    }

    [Fact]
    public async Task A_user_is_authorized_for_the_active_accounts_of_the_contact_it_created()
    {
        var first = await Create("Mine", 1);
        var second = await Create("Mine too", 1);
        var closed = await Create("Closed", 1);
        closed.Status = EntityStatus.Inactive;
        await AccountCommand.UpdateAccountAsync(closed);
        var user = Random.Shared.NextInt64(1, long.MaxValue);
        var contact = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        await db.ContactUserAssociations.Insert(new ContactUserAssociation
            { ContactId = contact, UserId = user, EntityAssociationType = EntityAssociationType.Creator }).ExecuteInsertAsync();
        foreach (var account in new[] { first, second, closed })
            await db.ContactAccountAssociations.Insert(new ContactAccountAssociation
                { ContactId = contact, AccountId = account.Id }).ExecuteInsertAsync();

        var accounts = await AccountCommand.GetAuthorizedAccountsByUserId(user);
        Assert.Equal([first.Id, second.Id], accounts.Select(a => a.Id).Order());
    }
}
