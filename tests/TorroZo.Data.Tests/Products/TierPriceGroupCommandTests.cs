/*
 * Checks an account's tier price groups. The first group created takes over the product's existing
 * price, and groups can be listed and renamed. Deleting a group drops it from the list and turns
 * its prices inactive. A group without a name is not stored.
 */
using TorroZo.Common.Products;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class TierPriceGroupCommandTests
{
    [Fact]
    public async Task The_first_group_takes_the_prices_and_a_deleted_group_deactivates_its_prices()
    {
        var account = Make.Account();
        var product = await Make.Product(account, price: 5);
        var retail = await TierPriceGroupCommand.CreateGroupAsync(new TierPriceGroup { AccountId = account, Name = "Retail" });
        var trade = await TierPriceGroupCommand.CreateGroupAsync(new TierPriceGroup { AccountId = account, Name = "Trade" });

        // Listing order is not relied on here, so the ids are sorted before comparing.
        Assert.Equal([retail.Id, trade.Id],
            (await TierPriceGroupCommand.GetGroupsByAccountAsync(account)).Select(g => g.Id).Order());
        // The product's single price now belongs to the first group, not the second.
        Assert.Equal(retail.Id, Assert.Single(await TierPriceCommand.GetTierPricesAsync(0, 0, product.Id)).TierPriceGroupId);
        trade.Name = "Wholesale";
        Assert.Equal("Wholesale", (await TierPriceGroupCommand.UpdateGroupAsync(trade)).Name);

        Assert.True(await TierPriceGroupCommand.DeleteGroupAsync(retail.Id));
        Assert.Equal([trade.Id], (await TierPriceGroupCommand.GetGroupsByAccountAsync(account)).Select(g => g.Id));
        // The price of the deleted group is still stored, now under the Inactive status.
        Assert.Single(await TierPriceCommand.GetTierPricesAsync(0, 0, product.Id, status: EntityStatus.Inactive));
        // Without a name the group is not created and null comes back.
        Assert.Null(await TierPriceGroupCommand.CreateGroupAsync(new TierPriceGroup { AccountId = account }));
    }
}
