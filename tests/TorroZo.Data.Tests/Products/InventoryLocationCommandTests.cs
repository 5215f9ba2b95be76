/*
 * Checks the inventory location commands in one pass for a fresh account. Two locations are
 * created and listed, first in full and then filtered by location code. One is renamed and
 * recoded, the other is set inactive and is then found by a status filter. A location for account
 * 0 is refused.
 */
using TorroZo.Common.Inventory;
using TorroZo.Data.Inventory;

namespace TorroZo.Data.Tests.Products;

/// <summary>
/// Classes in the same xUnit collection run one after another rather than in parallel, which
/// matters here because they share one database.
/// </summary>
[Collection("db")]
public class InventoryLocationCommandTests
{
    /// <summary>
    /// Sets the account as both the owner and the entity, with the entity type marked as account.
    /// </summary>
    private static Task<InventoryLocation> Create(long account, string name, string code) =>
        InventoryLocationCommand.CreateInventoryLocationAsync(new InventoryLocation
        {
            AccountId = account, EntityId = account, EntityType = EntityType.Account, Name = name,
            LocationCode = code
        });

    [Fact]
    public async Task Locations_are_created_listed_by_code_renamed_and_deactivated()
    {
        var account = Make.Account();
        var shop = await Create(account, "Shop", "S1");
        var store = await Create(account, "Store", "W1");

        // Order() makes the check ignore the order the listing comes back in.
        Assert.Equal([shop.Id, store.Id],
            (await InventoryLocationCommand.GetInventoryLocationsAsync(0, 10, account)).Select(l => l.Id).Order());
        var found = await InventoryLocationCommand.GetInventoryLocationsAsync(0, 10, account, locationCode: "W1");
        Assert.Equal("Store", Assert.Single(found).Name);

        store.Name = "Warehouse";
        store.LocationCode = "W2";
        var renamed = await InventoryLocationCommand.UpdateInventoryLocationAsync(store);
        Assert.Equal(("Warehouse", "W2"), (renamed.Name, renamed.LocationCode));
        Assert.True(await InventoryLocationCommand.ChangeInventoryLocationStatus(shop.Id, EntityStatus.Inactive));
        Assert.Equal([shop.Id], (await InventoryLocationCommand.GetInventoryLocationsAsync(0, 10, account,
            entityStatus: EntityStatus.Inactive)).Select(l => l.Id));
        Assert.Null(await Create(0, "Nowhere", "N1"));
    }
}
