/*
 * Runs AccountCustomRoleCommand against the shared "db" collection. Roles are created under a
 * random account id, so each run sees only its own rows. They are then listed, filtered, updated
 * and deleted in sequence, and each step relies on the rows the earlier steps left. A second test
 * checks that a role with no name or no account is refused.
 */
using TorroZo.Common.Accounts;
using TorroZo.Data.Accounts;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class AccountCustomRoleCommandTests
{
    [Fact]
    public async Task Roles_are_created_searched_renamed_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var editor = await AccountCustomRoleCommand.CreateNewAccountCustomRoleAsync(new AccountCustomRole { AccountId = account, Name = "Editor" });
        var viewer = await AccountCustomRoleCommand.CreateNewAccountCustomRoleAsync(new AccountCustomRole { AccountId = account, Name = "Viewer" });
        var query = new AccountCustomRoleQuery { AccountId = account, PageSize = 10 };
        // Listing returns newest first, so the second role created comes before the first.
        Assert.Equal([viewer.Id, editor.Id], (await AccountCustomRoleCommand.GetAccountCustomRolesAsync(query)).Select(r => r.Id));
        // The upper-case keyword still matches the stored mixed-case name, so name matching
        // ignores case.
        query.NameKeywords = "EDIT";
        Assert.Equal([editor.Id], (await AccountCustomRoleCommand.GetAccountCustomRolesAsync(query)).Select(r => r.Id));

        editor.Name = "Writer";
        // Status 0 is sent with the update, yet the result stays Active, so the update does not
        // take the status from the object.
        editor.Status = 0;
        var renamed = await AccountCustomRoleCommand.UpdateAccountCustomRoleAsync(editor);
        Assert.Equal(("Writer", EntityStatus.Active), (renamed.Name, renamed.Status));
        Assert.True(await AccountCustomRoleCommand.DeleteAccountCustomRoleAsync(viewer.Id));
        // A sort value that holds a semicolon and extra text still returns the one remaining role.
        var left = await AccountCustomRoleCommand.GetAccountCustomRolesAsync(new AccountCustomRoleQuery { AccountId = account, Sort = "name; drop" });
        Assert.Equal(["Writer"], left.Select(r => r.Name));
    }

    [Fact]
    public async Task A_role_without_name_or_account_is_refused()
    {
        // Creating a role without a name throws TorroZoDbException, but updating one without an
        // account returns null instead of throwing.
        await Assert.ThrowsAsync<TorroZoDbException>(() =>
            AccountCustomRoleCommand.CreateNewAccountCustomRoleAsync(new AccountCustomRole { AccountId = 1 }));
        Assert.Null(await AccountCustomRoleCommand.UpdateAccountCustomRoleAsync(new AccountCustomRole { Id = 1, Name = "No account" }));
    }
}
