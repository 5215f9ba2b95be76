/*
 * Tests, against a shared database, that AccountCommand creates accounts, finds them by name
 * keywords, type and status, renames them, refuses an empty name or a type of 0, and lists the
 * active accounts that a user reaches through the contact it created. Each test builds its names
 * from a fresh random word, so that its searches match only the rows it made itself.
 */
using TorroZo.Common;
using TorroZo.Common.Accounts;
using TorroZo.Common.Users;
using TorroZo.Data.Accounts;

namespace TorroZo.Data.Tests.Accounts;

/// <summary>
/// xUnit runs the tests of one collection one at a time, so the tests that share the "db"
/// collection never run in parallel with each other.
/// </summary>
[Collection("db")]
public class AccountCommandTests
{
    /// <summary>
    /// The type is passed as a number and cast, so that a test can pass 0, which the first test
    /// expects CreateAccountAsync to refuse.
    /// </summary>
    private static Task<TorroZoAccount> Create(string name, int type = 1) =>
        AccountCommand.CreateAccountAsync(new TorroZoAccount { Name = name, AccountType = (TorroZoAccountType)type });

    [Fact]
    public async Task Accounts_are_created_found_by_name_and_type_and_renamed()
    {
        // "acc" plus the first 10 hex digits of a new Guid gives a prefix that rows from other
        // tests or runs won't share.
        var word = "acc" + Guid.NewGuid().ToString("N")[..10];
        var shop = await Create($"{word} Shop");
        var agency = await Create($"{word} Agency", 2);

        // With "name_asc", "{word} Agency" sorts before "{word} Shop", so the agency's id is
        // expected first.
        var found = await AccountCommand.FetchAccountsAsync(0, 10, word, "name_asc", EntityStatus.Active);
        Assert.Equal([agency.Id, shop.Id], found.Select(a => a.Id));
        // Filtering by type 1 keeps only the account created with the default type, the shop.
        var shops = await AccountCommand.FetchAccountsAsync(0, 10, word, accountType: (TorroZoAccountType)1);
        Assert.Equal([shop.Id], shops.Select(a => a.Id));

        shop.Name = $"{word} Store";
        Assert.Equal($"{word} Store", (await AccountCommand.UpdateAccountAsync(shop)).Name);
        Assert.Equal($"{word} Store", (await AccountCommand.GetAccountAsync(shop.Id)).Name);
        // An empty name and a type of 0 each make CreateAccountAsync return null instead of an
        // account.
        Assert.Null(await Create(""));
        Assert.Null(await Create("No type", 0));
    }

    [Fact]
    public async Task Every_keyword_must_be_in_the_name()
    {
        var word = "acc" + Guid.NewGuid().ToString("N")[..10];
        var red = await Create($"{word} red shop");
        await Create($"{word} blue shop");
        await Create($"{word} red agency");
        // The search string holds the word, "red" and "shop"; only the "red shop" account has all
        // three, while "blue shop" lacks "red" and "red agency" lacks "shop".
        Assert.Equal([red.Id], (await AccountCommand.FetchAccountsAsync(0, 10, $"{word} red,shop")).Select(a => a.Id));
    }

    [Fact]
    public async Task A_user_is_authorized_for_the_active_accounts_of_the_contact_it_created()
    {
        // The third account is set Inactive and saved, so the user's list must leave it out.
        var (first, second, closed) = (await Create("Mine"), await Create("Mine too"), await Create("Closed"));
        closed.Status = EntityStatus.Inactive;
        await AccountCommand.UpdateAccountAsync(closed);
        // Random positive ids for the user and the contact keep these association rows apart from
        // those of other runs.
        var (user, contact) = (Random.Shared.NextInt64(1, long.MaxValue), Random.Shared.NextInt64(1, long.MaxValue));
        using var db = new DbCentre();
        // The user is linked to the contact as its creator, and the loop below links all three
        // accounts to that contact.
        await db.ContactUserAssociations.Insert(new ContactUserAssociation
            { ContactId = contact, UserId = user, EntityAssociationType = EntityAssociationType.Creator }).ExecuteInsertAsync();
        foreach (var account in new[] { first, second, closed })
            await db.ContactAccountAssociations.Insert(new ContactAccountAssociation { ContactId = contact, AccountId = account.Id })
                .ExecuteInsertAsync();

        // Order() makes the check independent of the order in which the accounts come back.
        var accounts = await AccountCommand.GetAuthorizedAccountsByUserId(user);
        Assert.Equal([first.Id, second.Id], accounts.Select(a => a.Id).Order());
    }
}
