/*
 * Checks ShippingMethodCountryCommand. A country is linked to a method once, with an exclusion
 * flag. Links are listed by country name and can be filtered by keywords. They can be removed one
 * by one, or cleared for a whole method.
 */
using TorroZo.Common.Shipping;
using TorroZo.Data.Shippings;

namespace TorroZo.Data.Tests.Shipping;

[Collection("db")]
public class ShippingMethodCountryCommandTests
{
    [Fact]
    public async Task Countries_are_linked_once_listed_by_name_found_by_code_unlinked_and_cleared()
    {
        var account = Seed.Account();
        var method = await Seed.MethodAsync(account, "Post");
        var alba = await Seed.CountryAsync("Alba", "ALB");
        var bora = await Seed.CountryAsync("Bora", "BOR");
        ShippingMethodCountry Link(long country, bool exclusion = false) =>
            new() { ShippingMethodId = method.Id, CountryId = country, IsExclusion = exclusion };
        await ShippingMethodCountryCommand.CreateShippingMethodCountry(Link(bora));
        await ShippingMethodCountryCommand.CreateShippingMethodCountry(Link(alba));
        // Linking Bora a second time keeps one row and sets its flag to exclusion, as the listing
        // at 385 shows.
        await ShippingMethodCountryCommand.CreateShippingMethodCountry(Link(bora, true));

        async Task<IEnumerable<(long, string, bool)>> Listed(string keywords = null) =>
            (await ShippingMethodCountryCommand.GetShippingMethodCountriesAsync(new()
                { ShippingMethodId = method.Id, NameKeywords = keywords })).Select(c => (c.CountryId, c.CountryName, c.IsExclusion));
        // Alba comes first although it was linked after Bora.
        Assert.Equal([(alba, "Alba", false), (bora, "Bora", true)], await Listed());
        // Neither Alba's name nor its code contains "BOR", so only Bora matches.
        Assert.Equal([(bora, "Bora", true)], await Listed("BOR"));

        // The link is found by method and country. Its flag here is false, matching the flag Alba
        // was linked with.
        Assert.True(await ShippingMethodCountryCommand.DeleteShippingMethodCountry(Link(alba)));
        Assert.Equal([(bora, "Bora", true)], await Listed());
        Assert.True(await ShippingMethodCountryCommand.ClearShippingMethodCountryAsync(method.Id));
        Assert.Empty(await Listed());
        // Clearing again returns false, since no links are left.
        Assert.False(await ShippingMethodCountryCommand.ClearShippingMethodCountryAsync(method.Id));
    }

    [Fact]
    public async Task A_link_without_method_is_refused()
    {
        var error = await Assert.ThrowsAsync<TorroZoDbException>(() =>
            ShippingMethodCountryCommand.CreateShippingMethodCountry(new() { CountryId = 1 }));
        Assert.Equal("ShippingMethod id is required.", error.Message);
    }
}
