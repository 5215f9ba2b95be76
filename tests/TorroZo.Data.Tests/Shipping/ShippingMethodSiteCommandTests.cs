/*
 * Checks ShippingMethodSiteCommand. Sites are linked to a method, with an optional exclusion. They
 * are listed with names taken from OSites, found by keyword, and unlinked by method and site id. A
 * link without a method throws a TorroZoDbException.
 */
using TorroZo.Data.Shippings;

namespace TorroZo.Data.Tests.Shipping;

[Collection("db")]
public class ShippingMethodSiteCommandTests
{
    [Fact]
    public async Task Sites_are_linked_listed_with_their_names_found_by_name_and_unlinked()
    {
        var account = Seed.Account();
        var method = await Seed.MethodAsync(account, "Post");
        // Sites are inserted straight into OSites under the account, so their names can be joined
        // into the listing.
        var north = await Seed.RowAsync("insert into OSites (AccountId, Name) values (@account, 'North shop')", new { account });
        var south = await Seed.RowAsync("insert into OSites (AccountId, Name) values (@account, 'South shop')", new { account });
        await ShippingMethodSiteCommand.CreateShippingMethodSiteAsync(new() { ShippingMethodId = method.Id, SiteId = north });
        await ShippingMethodSiteCommand.CreateShippingMethodSiteAsync(new()
            { ShippingMethodId = method.Id, SiteId = south, IsExclusion = true });

        var listed = await ShippingMethodSiteCommand.GetShippingMethodSitesAsync(new() { ShippingMethodId = method.Id });
        Assert.Equal([(north, "North shop", false), (south, "South shop", true)], listed.Select(s => (s.SiteId, s.SiteName, s.IsExclusion)));
        var found = await ShippingMethodSiteCommand.GetShippingMethodSitesAsync(new()
            { ShippingMethodId = method.Id, NameKeywords = "south" });
        Assert.Equal([south], found.Select(s => s.SiteId));

        // A link is removed by the method id and the site id together.
        Assert.True(await ShippingMethodSiteCommand.DeleteShippingMethodSiteAsync(method.Id, north));
        Assert.Equal([south], (await ShippingMethodSiteCommand.GetShippingMethodSitesAsync(
            new() { ShippingMethodId = method.Id })).Select(s => s.SiteId));
    }

    [Fact]
    public async Task A_link_without_method_is_refused()
    {
        var error = await Assert.ThrowsAsync<TorroZoDbException>(() =>
            ShippingMethodSiteCommand.CreateShippingMethodSiteAsync(new() { SiteId = 1 }));
        Assert.Equal("ShippingMethod id is required.", error.Message);
    }
}
