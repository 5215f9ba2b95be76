/*
 * Checks how AppAuthorizationCommand finds authorizations by client, subject, status and type. A
 * random client id and a fresh subject ensure only this run's rows can match. The three rows
 * differ only in status and type, so each finder's filter can be read from the ids it returns. The
 * finders return async streams, which are collected with ToListAsync.
 */
using TorroZo.Common.Users;
using TorroZo.Data.Users;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class AppAuthorizationCommandTests
{
    [Fact]
    public async Task Authorizations_are_found_by_subject_client_status_and_type()
    {
        var client = Random.Shared.NextInt64(1, long.MaxValue);
        var subject = Guid.NewGuid().ToString("N");
        Task<AppAuthorization> Create(string status, string type) => AppAuthorizationCommand.CreateAsync(new AppAuthorization
            { AppClientId = client, AuthorizedTorroZoAccountId = 5, Subject = subject, AuthStatus = status, Type = type }).AsTask();
        var valid = await Create("valid", "permanent");
        var revoked = await Create("revoked", "permanent");
        var adHoc = await Create("valid", "ad-hoc");

        // Ids are sorted before the comparison because these finders are not checked for order.
        Assert.Equal([valid.Id, revoked.Id, adHoc.Id], await AppAuthorizationCommand.FindByApplicationIdAsync(client).Select(a => a.Id).Order().ToListAsync());
        Assert.Equal([valid.Id, adHoc.Id], await AppAuthorizationCommand.FindAsync(subject, client, "valid").Select(a => a.Id).Order().ToListAsync());
        // Client id 0 drops the client filter, so subject, status and type alone select the single
        // valid permanent row.
        Assert.Equal([valid.Id], await AppAuthorizationCommand.FindAsync(subject, 0, "valid", "permanent").Select(a => a.Id).ToListAsync());
        Assert.Equal(3, await AppAuthorizationCommand.FindBySubjectAsync(subject).CountAsync());
        Assert.Equal("revoked", (await AppAuthorizationCommand.FindByIdAsync(revoked.Id)).AuthStatus);
        // The first delete removes the row and returns true; the repeat finds nothing and returns
        // false.
        Assert.Equal((true, false), (await AppAuthorizationCommand.DeleteAsync(revoked), await AppAuthorizationCommand.DeleteAsync(revoked)));
        // An authorization with only client and subject set is not created, and null comes back.
        Assert.Null(await AppAuthorizationCommand.CreateAsync(new AppAuthorization { AppClientId = client, Subject = subject }));
    }
}
