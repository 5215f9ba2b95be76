/*
 * Checks that UserClaimCommand.GetClaimsAsync returns only one user's claims. Two claims for a
 * random user and one for the next id are inserted directly, and user 0 yields nothing.
 */
using TorroZo.Common.Users;
using TorroZo.Data.Users;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class UserClaimCommandTests
{
    [Fact]
    public async Task The_claims_of_a_user_are_read()
    {
        var user = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        var first = await db.UserClaims.Insert(new UserClaim { UserId = user }).ExecuteInsertAsync();
        var second = await db.UserClaims.Insert(new UserClaim { UserId = user }).ExecuteInsertAsync();
        await db.UserClaims.Insert(new UserClaim { UserId = user + 1 }).ExecuteInsertAsync();

        // The ids are sorted first, because the order of the returned claims is not checked.
        Assert.Equal([first, second], (await UserClaimCommand.GetClaimsAsync(user)).Select(c => c.Id).Order());
        Assert.Empty(await UserClaimCommand.GetClaimsAsync(0));
    }
}
