/*
 * Covers the AppClientCommand life cycle: registering clients whose ids carry a fresh key,
 * counting them, and finding them by id and secret. It then changes a client's secret, name and
 * consent type, and deletes a client. The count is checked against the total read at the start,
 * because the shared database may already hold other clients.
 */
using TorroZo.Common.Users;
using TorroZo.Data.Users;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class AppClientCommandTests
{
    [Fact]
    public async Task Clients_are_registered_found_by_id_and_secret_renamed_and_deleted()
    {
        var key = Guid.NewGuid().ToString("N");
        var count = await AppClientCommand.GetTotalAppClientCountAsync();
        var shop = await AppClientCommand.CreateAsync(new AppClient
            { ClientId = $"shop-{key}", ClientSecret = "s1", Name = "Shop", Status = EntityStatus.Active });
        var pos = await AppClientCommand.CreateAsync(new AppClient
            { ClientId = $"pos-{key}", ClientSecret = "s2", Name = "Till", Status = EntityStatus.Active });

        Assert.Equal(count + 2, await AppClientCommand.GetTotalAppClientCountAsync());
        Assert.Equal(pos.Id, (await AppClientCommand.GetAppClientAsync($"pos-{key}", "s2")).Id);
        // Finding a client by client id needs the matching secret; a wrong secret returns null.
        Assert.Null(await AppClientCommand.GetAppClientAsync($"pos-{key}", "s1"));
        // The secret is changed through the client id string, but it is read back through the
        // numeric id.
        Assert.True(await AppClientCommand.SetClientSecretAsync($"shop-{key}", "s3"));
        Assert.Equal("s3", await AppClientCommand.GetAppClientSecretAsync(shop.Id));

        pos.Name = "Point of sale";
        Assert.Equal("Point of sale", (await AppClientCommand.UpdateClientAsync(pos)).Name);
        await AppClientCommand.SetConsentTypeAsync(pos.Id, (AppClientConsentType)2);
        // Reading the client by numeric id returns the consent type that was just stored.
        Assert.Equal((AppClientConsentType)2, (await AppClientCommand.GetAppClientAsync(pos.Id, true)).Type);
        await AppClientCommand.DeleteAsync(shop);
        Assert.Null(await AppClientCommand.GetAppClientAsync(shop.Id, true));
        // A client without a client id is not created, and null is returned.
        Assert.Null(await AppClientCommand.CreateAsync(new AppClient { Name = "No client id" }));
    }
}
