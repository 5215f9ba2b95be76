/*
 * Tests the AppTokenCommand lookups. A client is registered under a fresh id, and three tokens are
 * created for it across two subjects, two statuses, two types and two authorization ids. Each
 * finder is then checked against the subset it should return. The subjects are built from the
 * client id, so they are unique to this run.
 */
using TorroZo.Common.Users;
using TorroZo.Data.Users;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class AppTokenCommandTests
{
    [Fact]
    public async Task Tokens_are_found_by_client_subject_status_type_and_authorization()
    {
        var clientId = Guid.NewGuid().ToString("N");
        var client = await AppClientCommand.CreateAsync(new AppClient { ClientId = clientId });
        Task<AppToken> Create(string subject, string status, int type, long authorization) =>
            AppTokenCommand.CreateToken(new AppToken
            {
                AppClientId = client.Id, Subject = subject, TokenStatus = status, TokenType = (AppTokenType)type,
                AuthorizationId = authorization
            }).AsTask();
        var valid = await Create($"{clientId}-a", "valid", 1, 7);
        var revoked = await Create($"{clientId}-a", "revoked", 2, 7);
        var other = await Create($"{clientId}-b", "valid", 1, 8);

        Assert.Equal([valid.Id, revoked.Id, other.Id], await AppTokenCommand.FindByApplicationIdAsync(client.Id).Select(t => t.Id).Order().ToListAsync());
        // FindAsync takes the client id string, not the numeric id, and an unknown string matches
        // nothing.
        Assert.Equal([valid.Id, revoked.Id], await AppTokenCommand.FindAsync($"{clientId}-a", clientId).Select(t => t.Id).Order().ToListAsync());
        Assert.Empty(await AppTokenCommand.FindAsync($"{clientId}-a", "unknown").ToListAsync());
        Assert.Equal([revoked.Id], await AppTokenCommand.FindAsync($"{clientId}-a", clientId, "revoked").Select(t => t.Id).ToListAsync());
        // Naming tokenType leaves the status argument out, so this call filters on subject, client
        // and type only.
        Assert.Equal([valid.Id], await AppTokenCommand.FindAsync($"{clientId}-a", clientId, tokenType: (AppTokenType)1).Select(t => t.Id).ToListAsync());
        Assert.Equal([other.Id], await AppTokenCommand.FindBySubjectAsync($"{clientId}-b").Select(t => t.Id).ToListAsync());
        // Authorization id 7 is reused across runs, so the count is limited to this client's
        // tokens.
        Assert.Equal(2, await AppTokenCommand.FindByAuthorizationIdAsync(7).CountAsync(t => t.AppClientId == client.Id));
        Assert.Equal("revoked", (await AppTokenCommand.FindByIdAsync(revoked.Id)).TokenStatus);
        // A token with no client is not created, and null comes back.
        Assert.Null(await AppTokenCommand.CreateToken(new AppToken { Subject = "no client" }));
    }
}
