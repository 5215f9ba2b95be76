/*
 * Checks shipping methods through ShippingMethodCommand. Methods are listed in SortOrder. They can
 * be linked to sites, sales channels, countries and address locations, with a flag that marks a
 * link as an exclusion. The tests show that a method linked to nothing is offered everywhere,
 * while a linked method is kept to its links. The GetEnabled calls return only the methods linked
 * to a place. Eligibility for a postcode combines the country, site and region links.
 */
using TorroZo.Data.Shippings;

namespace TorroZo.Data.Tests.Shipping;

[Collection("db")]
public class ShippingMethodCommandTests
{
    /// <summary>
    /// skipCache defaults to true, so reads bypass the cache unless a test passes false.
    /// </summary>
    private static async Task<IEnumerable<long>> Ids(long account, long siteId = 0, long countryId = 0, long salesChannelId = 0, bool skipCache = true) =>
        (await ShippingMethodCommand.GetShippingMethodsAsync(account, countryId: countryId, siteId: siteId, salesChannelId: salesChannelId, skipCache: skipCache)).Select(m => m.Id);

    [Fact]
    public async Task Methods_are_created_listed_in_their_order_renamed_and_deleted()
    {
        var account = Seed.Account();
        var post = await Seed.MethodAsync(account, "Post", 2);
        var courier = await Seed.MethodAsync(account, "Courier", 1);
        // Courier, with SortOrder 1, comes before Post, with 2, although it was created later.
        Assert.Equal([courier.Id, post.Id], await Ids(account));

        post.Name = "Parcel";
        Assert.Equal("Parcel", (await ShippingMethodCommand.UpdateShippingMethodAsync(post)).Name);
        Assert.True(await ShippingMethodCommand.DeleteShippingMethodAsync(courier.Id));
        Assert.Null(await ShippingMethodCommand.GetShippingMethodAsync(courier.Id, true));
        Assert.Equal([post.Id], await Ids(account));
    }

    [Fact]
    public async Task A_method_without_account_or_name_is_refused()
    {
        Assert.Null(await ShippingMethodCommand.CreateShippingMethodAsync(new() { Name = "Post" }));
        Assert.Null(await ShippingMethodCommand.CreateShippingMethodAsync(new() { AccountId = Seed.Account() }));
        // Deleting id 0 returns false.
        Assert.False(await ShippingMethodCommand.DeleteShippingMethodAsync(0));
    }

    [Fact]
    public async Task Methods_linked_to_sites_countries_and_locations_are_kept_to_them()
    {
        var account = Seed.Account();
        // Random ids stand for sites and another account.
        var (site, otherSite, other) = (Seed.Account(), Seed.Account(), Seed.Account());
        var (till, online) = (Seed.Account(), Seed.Account());
        var everywhere = await Seed.MethodAsync(account, "Everywhere", 1);
        var local = await Seed.MethodAsync(account, "Local", 2);
        var elsewhere = await Seed.MethodAsync(account, "Elsewhere", 3);
        var country = await Seed.CountryAsync("Ruritania");
        var region = await Seed.RowAsync("insert into AddressLocations (Status, CountryId, ShortName) values (10, @country, 'Strelsau')", new { country });
        var town = await Seed.RowAsync("insert into AddressLocations (Status, CountryId, ShortName) values (10, @country, 'Zenda')", new { country });

        // Reading through the cache before linking shows that the cached list at 316 takes in the
        // new links.
        await Ids(account, siteId: site, skipCache: false);
        Assert.Equal([local.Id], (await ShippingMethodCommand.AssociateShippingMethodsToSiteAsync(site, [local.Id])).Select(m => m.Id));
        await ShippingMethodCommand.AssociateShippingMethodsToSiteAsync(otherSite, [elsewhere.Id]);
        // Everywhere is linked to no site, so it stays. Elsewhere is linked only to the other
        // site, so it drops out.
        Assert.Equal([everywhere.Id, local.Id], await Ids(account, siteId: site, skipCache: false));
        // Only methods explicitly linked to the site are returned, so Everywhere is not.
        Assert.Equal([local.Id], (await ShippingMethodCommand.GetEnabledShippingMethodsBySiteAsync(site)).Select(m => m.Id));

        await ShippingMethodCommand.AssociateShippingMethodsToSalesChannelAsync(till, [local.Id]);
        // Local is kept to the till, so the online channel gets only the two methods not linked to
        // it.
        Assert.Equal([everywhere.Id, elsewhere.Id], await Ids(account, salesChannelId: online));
        Assert.Empty(await ShippingMethodCommand.GetEnabledShippingMethodsBySalesChannelAsync(online));

        await ShippingMethodCommand.AssociateShippingMethodsToCountryAsync(account, country, [elsewhere.Id]);
        // Linking Elsewhere again with true turns its country link into an exclusion.
        await ShippingMethodCommand.AssociateShippingMethodsToCountryAsync(account, country, [elsewhere.Id], true);
        // Another account passing an empty list gets nothing back, and the account's own links are
        // left as they were, as 326 shows.
        Assert.Empty(await ShippingMethodCommand.AssociateShippingMethodsToCountryAsync(other, country, []));
        Assert.Equal([everywhere.Id, local.Id], await Ids(account, countryId: country));
        // Elsewhere comes back here even though its link to the country is an exclusion.
        Assert.Equal([elsewhere.Id], (await ShippingMethodCommand.GetEnabledShippingMethodsByCountryAsync(account, country)).Select(m => m.Id));

        await ShippingMethodCommand.AssociateShippingMethodsToAddressLocationAsync(account, region, [local.Id], true);
        await ShippingMethodCommand.AssociateShippingMethodsToAddressLocationAsync(other, region, []);
        await Ids(account, countryId: region); // caches a country's list under the region's id
        Assert.Equal([local.Id], (await ShippingMethodCommand.GetEnabledShippingMethodsByAddressLocationAsync(account, region)).Select(m => m.Id));
        // Local is excluded in the region, so it drops out. Elsewhere is excluded only in the
        // country, which is not part of this query, so it stays.
        Assert.Equal([everywhere.Id, elsewhere.Id], (await ShippingMethodCommand.GetShippingMethodsAsync(account,
            addressLocations: [new() { Id = town }, new() { Id = region }])).Select(m => m.Id));

        // the geocoding stand-in reads "Strelsau" as the region of the country named after it
        async Task<IEnumerable<long>> Eligible(string postcode) =>
            (await ShippingMethodCommand.GetEligibleShippingMethodsAsync(postcode, account, country, site)).Select(m => m.Id).Order();
        // Without a region, only the country and site apply. Elsewhere is excluded in the country,
        // so Everywhere and Local remain.
        Assert.Equal([everywhere.Id, local.Id], await Eligible("1234"));
        // The postcode now resolves to the region where Local is excluded, so only Everywhere is
        // left.
        Assert.Equal([everywhere.Id], await Eligible("1234, Strelsau"));
    }

    [Fact]
    public async Task A_location_lists_only_the_account_s_own_methods_and_keeps_to_the_statuses_asked_for()
    {
        var (account, other, location) = (Seed.Account(), Seed.Account(), Seed.Account());
        var mine = await Seed.MethodAsync(account, "Mine", 1);
        var retired = await Seed.MethodAsync(account, "Retired", 2);
        var theirs = await Seed.MethodAsync(other, "Theirs");
        // The other account's link to the same location must not show up in this account's
        // results.
        await ShippingMethodCommand.AssociateShippingMethodsToAddressLocationAsync(other, location, [theirs.Id]);
        Assert.Equal([mine.Id], (await ShippingMethodCommand.AssociateShippingMethodsToAddressLocationAsync(account, location, [mine.Id]))
            .Select(m => m.Id));

        retired.Status = EntityStatus.Disabled;
        await ShippingMethodCommand.UpdateShippingMethodAsync(retired);
        // Retired is linked to no location, so the location alone would keep it. The Enabled
        // status filter is what drops it.
        Assert.Equal([mine.Id], (await ShippingMethodCommand.GetShippingMethodsAsync(account, [EntityStatus.Enabled],
            addressLocations: [new() { Id = location }])).Select(m => m.Id));
    }
}
