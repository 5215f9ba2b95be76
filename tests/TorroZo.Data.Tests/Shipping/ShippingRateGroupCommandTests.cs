/*
 * Checks ShippingRateGroupCommand. Groups are created with a name and an account, and at most one
 * per account stays the default. They are listed, renamed and deleted. The default group cannot be
 * deleted. Groups can be updated or deleted only through their own account.
 */
using TorroZo.Common.Shipping;
using TorroZo.Data.Shippings;

namespace TorroZo.Data.Tests.Shipping;

[Collection("db")]
public class ShippingRateGroupCommandTests
{
    [Fact]
    public async Task Groups_are_created_listed_with_one_default_renamed_and_deleted()
    {
        var account = Seed.Account();
        var small = await ShippingRateGroupCommand.CreateShippingRateGroupAsync(new()
            { AccountId = account, Name = "Small", IsDefault = true });
        // Large is also created as default, which takes the default away from Small, as 530 shows.
        var large = await ShippingRateGroupCommand.CreateShippingRateGroupAsync(new()
            { AccountId = account, Name = "Large", IsDefault = true, QuantityRounding = ShippingRateCalculationRounding.RoundUp });

        var listed = await ShippingRateGroupCommand.GetShippingRateGroupsAsync(0, 0, account);
        // These groups come back in the order they were created.
        Assert.Equal([small.Id, large.Id], listed.Select(g => g.Id));
        Assert.Equal([false, true], listed.Select(g => g.IsDefault));
        // The rounding mode given on create is stored with the group.
        Assert.Equal(ShippingRateCalculationRounding.RoundUp, listed[1].QuantityRounding);

        small.Name = "Tiny";
        // Updating Small with IsDefault set gives the default back to it and takes it from Large.
        small.IsDefault = true;
        Assert.Equal("Tiny", (await ShippingRateGroupCommand.UpdateShippingRateGroupAsync(small)).Name);
        // Small is now the default, so deleting it is refused. Large is no longer the default, so
        // it can be deleted.
        Assert.False(await ShippingRateGroupCommand.DeleteShippingRateGroupAsync(account, small.Id));
        Assert.True(await ShippingRateGroupCommand.DeleteShippingRateGroupAsync(account, large.Id));
        var left = await ShippingRateGroupCommand.GetShippingRateGroupsAsync(0, 0, account);
        Assert.Equal([(small.Id, true)], left.Select(g => (g.Id, g.IsDefault)));
    }

    [Fact]
    public async Task A_group_is_renamed_and_deleted_only_by_its_own_account()
    {
        var account = Seed.Account();
        var group = await ShippingRateGroupCommand.CreateShippingRateGroupAsync(new() { AccountId = account, Name = "Small" });
        // Another account's update returns null and leaves the name as Small, as 549 checks.
        Assert.Null(await ShippingRateGroupCommand.UpdateShippingRateGroupAsync(new() { Id = group.Id, AccountId = Seed.Account(), Name = "Taken" }));
        Assert.False(await ShippingRateGroupCommand.DeleteShippingRateGroupAsync(Seed.Account(), group.Id));
        Assert.Equal([(group.Id, "Small")], (await ShippingRateGroupCommand.GetShippingRateGroupsAsync(0, 0, account)).Select(g => (g.Id, g.Name)));
    }

    [Fact]
    public async Task A_group_without_name_or_account_is_refused()
    {
        Assert.Null(await ShippingRateGroupCommand.CreateShippingRateGroupAsync(new() { AccountId = Seed.Account() }));
        Assert.Null(await ShippingRateGroupCommand.UpdateShippingRateGroupAsync(new() { Id = 1 }));
        // Account 0 cannot delete a group.
        Assert.False(await ShippingRateGroupCommand.DeleteShippingRateGroupAsync(0, 1));
    }
}
