/*
 * Tests UserTokenCommand with tokens keyed by user, the provider "app" and a name. Tokens are
 * created, read by name or by fingerprint value, updated and removed. Expiry is checked both when
 * a token is created and when it is read. The Create helper sets no expiry unless it is given one.
 */
using TorroZo.Common.Users;
using TorroZo.Data.Users;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class UserTokenCommandTests
{
    private static Task<UserToken> Create(long user, string name, string value, DateTime? expires = null) =>
        UserTokenCommand.CreateUserTokenAsync(new UserToken(user, "app", name) { Value = value, ExpiresOnUtc = expires });

    [Fact]
    public async Task Tokens_are_created_read_changed_and_removed()
    {
        var user = Random.Shared.NextInt64(1, long.MaxValue);
        var device = $"fp-{user}";
        // The refresh token expires in an hour, so it is still readable below.
        await Create(user, "refresh", "r1", DateTime.UtcNow.AddHours(1));
        var fingerprint = await Create(user, "fingerprint", device);

        Assert.Equal("r1", await UserTokenCommand.GetUserTokenAsync(user, "app", "refresh"));
        // The fingerprint lookup goes by provider and value, and it returns the token of the user
        // who owns that value.
        Assert.Equal(user, (await UserTokenCommand.GetFingerprintTokenAsync("app", device)).UserId);
        fingerprint.Value = device + "b";
        Assert.NotNull(await UserTokenCommand.UpdateUserTokenAsync(fingerprint));
        Assert.Equal(device + "b", await UserTokenCommand.GetUserTokenAsync(user, "app", "fingerprint"));
        // Once the value has changed, the old fingerprint no longer finds the token.
        Assert.Null(await UserTokenCommand.GetFingerprintTokenAsync("app", device));

        Assert.True(await UserTokenCommand.RemoveTokenAsync(user, "app", "refresh"));
        Assert.Null(await UserTokenCommand.GetUserTokenAsync(user, "app", "refresh"));
        // User 0 is refused, and null is returned.
        Assert.Null(await Create(0, "refresh", "r2"));
    }

    [Fact]
    public async Task A_new_token_replaces_its_name_keeps_tokens_without_expiry_and_must_not_be_expired()
    {
        var user = Random.Shared.NextInt64(1, long.MaxValue);
        await Create(user, "refresh", "r1");
        // A second token with the same name replaces the first, so r2 is read back; the other
        // user's token does not interfere.
        await Create(user, "refresh", "r2");
        await Create(user + 1, "refresh", "x");
        Assert.Equal("r2", (await UserTokenCommand.GetUserTokenObjectAsync(user, "app", "refresh", true))?.Value);
        // An expiry already in the past makes creation return null.
        Assert.Null(await Create(user, "late", "l", DateTime.UtcNow.AddMinutes(-1)));
    }

    [Fact]
    public async Task A_cached_token_is_not_returned_once_it_has_expired()
    {
        var user = Random.Shared.NextInt64(1, long.MaxValue);
        // The token expires two seconds out: the first read succeeds, and after the 2.5-second
        // wait the read must return null.
        await Create(user, "refresh", "r1", DateTime.UtcNow.AddSeconds(2));
        Assert.Equal("r1", await UserTokenCommand.GetUserTokenAsync(user, "app", "refresh"));
        await Task.Delay(2500);
        Assert.Null(await UserTokenCommand.GetUserTokenAsync(user, "app", "refresh"));
    }
}
