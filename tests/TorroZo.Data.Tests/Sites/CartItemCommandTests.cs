/*
 * Tests the cart item commands, mostly on wishlist rows keyed by random account and user ids so
 * that the tests do not see each other's rows. Add builds a CartItem with site 3, unit 1 and the
 * wishlist type unless told otherwise, and Items reads back up to ten (product, quantity) pairs
 * for one user. The tests cover re-added products merging into an existing row, filtering by
 * attribute JSON, moving guest rows found by fingerprint or cookie to a user, and clearing carts.
 */
using TorroZo.Common.Sites;
using TorroZo.Data.Sites;

namespace TorroZo.Data.Tests.Sites;

[Collection("db")]
public class CartItemCommandTests
{
    /// <summary>
    /// Each test changes only the optional argument it is checking; cookie defaults to Guid.Empty.
    /// </summary>
    private static Task<CartItem> Add(long account, long? user, long product, decimal quantity = 1,
        string device = null, string attributes = null, CartType type = CartType.Wishlist, long site = 3,
        long unit = 1, Guid cookie = default) =>
        CartItemCommand.AddNewItemAsync(new CartItem
        {
            AccountId = account, SiteId = site, UserId = user, CartFingerprint = device, ProductId = product,
            Quantity = quantity, QuantityMeasureUnitId = unit, CartType = type, JsonAttributeValues = attributes,
            CookieId = cookie
        });

    private static async Task<IEnumerable<(long, decimal)>> Items(long account, long user) =>
        (await CartItemCommand.GetCartItemsAsync(0, 10, CartType.Wishlist, account, userId: user))
        .Select(i => (i.ProductId, i.Quantity));

    [Fact]
    public async Task Items_are_added_listed_changed_and_removed_and_a_product_added_again_adds_up()
    {
        // Random ids between 1 and long.MaxValue keep this test's rows apart from other tests that
        // use the same database.
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var user = Random.Shared.NextInt64(1, long.MaxValue);
        var shoe = await Add(account, user, 7, attributes: "[{\"AttributeId\":12,\"Value\":\"Red\"}]");
        var hat = await Add(account, user, 8, 2, attributes: "[{\"AttributeId\":12,\"Value\":\"Blue\"}]");
        // Adding product 8 again with no attributes merges into the Blue hat row: 2 + 3 gives (8,
        // 5), and the list shows product 8 before product 7.
        await Add(account, user, 8, 3);
        Assert.Equal([(8L, 5m), (7L, 1m)], await Items(account, user));
        // The filter maps attribute id 12 to Red, which only the shoe's JSON holds.
        Assert.Equal([7L], (await CartItemCommand.GetCartItemsAsync(0, 10, CartType.Wishlist, account, userId: user,
            attributeValues: new() { [12] = "Red" })).Select(i => i.ProductId));

        shoe.Quantity = 4;
        Assert.Equal(4, (await CartItemCommand.UpdateCartItemAsync(shoe)).Quantity);
        Assert.True(await CartItemCommand.DeleteCartItemAsync(hat.Id));
        Assert.Equal([(7L, 4m)], await Items(account, user));
        // ClearCustomerCartAsync takes item ids and reports true for the remaining shoe row.
        Assert.True(await CartItemCommand.ClearCustomerCartAsync([shoe.Id]));
    }

    [Fact]
    public async Task An_item_without_a_quantity_is_refused()
    {
        // A quantity of 0 makes AddNewItemAsync return null instead of an item.
        Assert.Null(await Add(Random.Shared.NextInt64(1, long.MaxValue), 1, 7, 0));
    }

    [Fact]
    public async Task A_guests_items_go_to_the_user_who_signs_in()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var user = Random.Shared.NextInt64(1, long.MaxValue);
        var device = Guid.NewGuid().ToString();
        await Add(account, null, 9, device: device);
        // A guest row has no user and is found by its fingerprint string alone.
        Assert.Single(await CartItemCommand.GetCartItemsAsync(0, 10, CartType.Wishlist, account, cartFingerprint: device));

        // Binding hands the fingerprint's rows in this account to the user, so the user's list
        // then shows product 9 with quantity 1.
        await CartItemCommand.BindCartItemsToUserAsync(account, device, user);
        Assert.Equal([(9L, 1m)], await Items(account, user));
    }

    [Fact]
    public async Task Signing_in_on_one_account_leaves_the_guests_items_of_another_account_where_they_are()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var otherAccount = Random.Shared.NextInt64(1, long.MaxValue);
        var device = Guid.NewGuid().ToString();
        await Add(account, null, 9, device: device);
        await Add(otherAccount, null, 9, device: device);

        // The bind runs only on the first account, so the guest row of the other account must
        // still be found by the same fingerprint on site 3.
        await CartItemCommand.BindCartItemsToUserAsync(account, device, Random.Shared.NextInt64(1, long.MaxValue), 5);
        Assert.Single(await CartItemCommand.GetCartItemsAsync(0, 10, CartType.Wishlist, otherAccount, 3, cartFingerprint: device));
    }

    [Fact]
    public async Task A_product_adds_up_only_in_the_same_cart_account_site_and_unit_and_a_guests_cookie_finds_its_item()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var otherAccount = Random.Shared.NextInt64(1, long.MaxValue);
        var user = Random.Shared.NextInt64(1, long.MaxValue);
        await Add(account, user, 7);
        // Each of these rows differs from the first in one key: cart type, account, site 4 or unit
        // 2. None of them merge, so the site-free wishlist query shows 5, 4 and 1.
        await Add(account, user, 7, 2, type: default);
        await Add(otherAccount, user, 7, 3);
        await Add(account, user, 7, 4, site: 4);
        await Add(account, user, 7, 5, unit: 2);
        Assert.Equal([5m, 4m, 1m], (await Items(account, user)).Select(i => i.Item2));
        Assert.Equal([2m], (await CartItemCommand.GetCartItemsAsync(0, 10, default, account, userId: user))
            .Select(i => i.Quantity));
        Assert.Equal([(7L, 3m)], await Items(otherAccount, user));

        var cookie = Guid.NewGuid();
        // Two guest adds with one cookie merge, and 1 + 2 gives the single quantity 3 that the
        // cookie query finds.
        await Add(account, null, 9, cookie: cookie);
        await Add(account, null, 9, 2, cookie: cookie);
        Assert.Equal([3m], (await CartItemCommand.GetCartItemsAsync(0, 10, CartType.Wishlist, account, cookieId: cookie))
            .Select(i => i.Quantity));
    }

    [Fact]
    public async Task Clearing_a_users_cart_leaves_the_other_users_carts()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var user = Random.Shared.NextInt64(1, long.MaxValue);
        var other = Random.Shared.NextInt64(1, long.MaxValue);
        await Add(account, user, 7);
        await Add(account, other, 8);
        // Clearing by user id, with no fingerprint and an empty cookie, removes this user's
        // wishlist rows and keeps the other user's.
        Assert.True(await CartItemCommand.ClearCartItemsAsync(account, CartType.Wishlist, user, null, Guid.Empty));
        Assert.Empty(await Items(account, user));
        Assert.Equal([(8L, 1m)], await Items(account, other));
    }
}
