/*
 * Drives AccountUserRoleAssociationCommand through granting, listing, paging, moving and removing
 * user-role links inside one random account. The local Grant helper fixes the account, so each
 * call differs only in user id and role id. Later assertions depend on the ids and the order
 * produced by the earlier grants.
 */
using TorroZo.Common.Accounts;
using TorroZo.Data.Accounts;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class AccountUserRoleAssociationCommandTests
{
    [Fact]
    public async Task Users_get_roles_listed_by_user_moved_and_removed()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        Task<AccountUserRoleAssociation> Grant(long user, long role) =>
            AccountUserRoleAssociationCommand.CreateNewAccountUserRoleAssociationAsync(
                new AccountUserRoleAssociation { AccountId = account, UserId = user, CustomRoleId = role });
        var first = await Grant(1, 7);
        var second = await Grant(1, 8);
        var other = await Grant(2, 7);

        var all = await AccountUserRoleAssociationCommand.GetAccountUserRoleAssociationsAsync(new() { AccountId = account });
        // The unfiltered listing is newest first: the third grant leads and the first grant comes
        // last.
        Assert.Equal([other.Id, second.Id, first.Id], all.Select(a => a.Id));
        var query = new AccountUserRoleAssociationQuery { AccountId = account, UserId = 1, PageSize = 1 };
        var page = await AccountUserRoleAssociationCommand.GetAccountUserRoleAssociationsAsync(query);
        // With page size 1, only the newer of user 1's two links comes back, while
        // TotalRecordsCount still counts both.
        Assert.Equal([second.Id], page.Select(a => a.Id));
        Assert.Equal(2, page.TotalRecordsCount);

        second.CustomRoleId = 9;
        Assert.Equal(9, (await AccountUserRoleAssociationCommand.UpdateAccountUserRoleAssociationAsync(second)).CustomRoleId);
        // One delete overload takes a user id and a role id, the other a link id, and both return
        // true when a row goes.
        Assert.True(await AccountUserRoleAssociationCommand.DeleteAccountUserRoleAssociationAsync(1, 7));
        Assert.True(await AccountUserRoleAssociationCommand.DeleteAccountUserRoleAssociationAsync(other.Id));
        // Page size 0 returns every match, and after the move and the deletes only user 1's moved
        // link, now on role 9, is left.
        query.PageSize = 0;
        Assert.Equal([9L], (await AccountUserRoleAssociationCommand.GetAccountUserRoleAssociationsAsync(query)).Select(a => a.CustomRoleId));
    }
}
