/*
 * Checks that address locations linked to a method are listed with their names and flags, can be
 * found by a case-insensitive keyword, and change when the method is linked again.
 */
using TorroZo.Data.Shippings;

namespace TorroZo.Data.Tests.Shipping;

[Collection("db")]
public class ShippingMethodLocationCommandTests
{
    [Fact]
    public async Task Locations_linked_to_a_method_are_listed_with_their_names_and_found_by_name()
    {
        var account = Seed.Account();
        var method = await Seed.MethodAsync(account, "Post");
        async Task<long> Location(string name) =>
            await Seed.RowAsync("insert into AddressLocations (Status, LongName) values (10, @name)", new { name });
        var (north, south) = (await Location("North Region"), await Location("South Region"));
        await ShippingMethodCommand.AssociateShippingMethodsToAddressLocationAsync(account, north, [method.Id]);
        await ShippingMethodCommand.AssociateShippingMethodsToAddressLocationAsync(account, south, [method.Id], true);

        async Task<IEnumerable<(long, string, bool)>> Listed(string keywords = null) =>
            (await ShippingMethodLocationCommand.GetShippingMethodLocationsAsync(new()
                { ShippingMethodId = method.Id, NameKeywords = keywords })).Select(l => (l.AddressLocationId, l.AddressLocationName, l.IsExclusion));
        Assert.Equal([(north, "North Region", false), (south, "South Region", true)], await Listed());
        // The keyword "south" in lower case still matches "South Region".
        Assert.Equal([(south, "South Region", true)], await Listed("south"));

        await ShippingMethodCommand.AssociateShippingMethodsToAddressLocationAsync(account, north, [method.Id], true);
        // Passing an empty list for South removes its link to the method.
        await ShippingMethodCommand.AssociateShippingMethodsToAddressLocationAsync(account, south, []);
        // The earlier call relinked North with true, which turned North into an exclusion.
        Assert.Equal([(north, "North Region", true)], await Listed());
    }
}
