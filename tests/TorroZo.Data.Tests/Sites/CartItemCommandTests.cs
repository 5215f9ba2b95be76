using TorroZo.Common.Sites;
using TorroZo.Data.Sites;

namespace TorroZo.Data.Tests.Sites;

[Collection("db")]
public class CartItemCommandTests
{
    private static Task<CartItem> Add(long account, long? user, long product, decimal quantity = 1,
        string device = null, string attributes = null) =>
        CartItemCommand.AddNewItemAsync(new CartItem
        {
            AccountId = account, SiteId = 3, UserId = user, CartFingerprint = device, ProductId = product,
            Quantity = quantity, QuantityMeasureUnitId = 1, CartType = CartType.Wishlist, JsonAttributeValues = attributes
        });

    private static async Task<IEnumerable<(long, decimal)>> Items(long account, long user) =>
        (await CartItemCommand.GetCartItemsAsync(0, 10, CartType.Wishlist, account, userId: user))
        .Select(i => (i.ProductId, i.Quantity));

    [Fact]
    public async Task Items_are_added_listed_changed_and_removed_and_a_product_added_again_adds_up()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var user = Random.Shared.NextInt64(1, long.MaxValue);
        var shoe = await Add(account, user, 7, attributes: "[{\"AttributeId\":12,\"Value\":\"Red\"}]");
        var hat = await Add(account, user, 8, 2, attributes: "[{\"AttributeId\":12,\"Value\":\"Blue\"}]");
        await Add(account, user, 8, 3);
        Assert.Equal([(8L, 5m), (7L, 1m)], await Items(account, user));
        Assert.Equal([7L], (await CartItemCommand.GetCartItemsAsync(0, 10, CartType.Wishlist, account, userId: user,
            attributeValues: new() { [12] = "Red" })).Select(i => i.ProductId));

        shoe.Quantity = 4;
        Assert.Equal(4, (await CartItemCommand.UpdateCartItemAsync(shoe)).Quantity);
        Assert.True(await CartItemCommand.DeleteCartItemAsync(hat.Id));
        Assert.Equal([(7L, 4m)], await Items(account, user));
        Assert.True(await CartItemCommand.ClearCustomerCartAsync([shoe.Id]));
    }

    [Fact]
    public async Task An_item_without_a_quantity_is_refused()
    {
        Assert.Null(await Add(Random.Shared.NextInt64(1, long.MaxValue), 1, 7, 0));
    }

    [Fact]
    public async Task A_guests_items_go_to_the_user_who_signs_in()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var user = Random.Shared.NextInt64(1, long.MaxValue);
        var device = Guid.NewGuid().ToString();
        await Add(account, null, 9, device: device);
        Assert.Single(await CartItemCommand.GetCartItemsAsync(0, 10, CartType.Wishlist, account, cartFingerprint: device));

        await CartItemCommand.BindCartItemsToUserAsync(account, device, user);
        Assert.Equal([(9L, 1m)], await Items(account, user));
    }
}
