using TorroZo.Common.Addresses;
using TorroZo.Data.Addresses;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class AddressCommandTests
{
    [Fact]
    public async Task Addresses_are_created_for_owners_listed_by_purpose_updated_and_deleted()
    {
        var customer = Random.Shared.NextInt64(1, long.MaxValue);
        Address New(string name, bool billing) => new()
        {
            Name = name, CountryId = 44, ZipPostcode = "sw1a 1aa", OwnerCustomerId = customer, IsBillingAddress = billing,
            IsShippingAddress = !billing, IsDefaultCustomerBillingAddress = billing
        };
        var office = await AddressCommand.CreateAddressAsync(New("Office", true));
        var depot = await AddressCommand.CreateAddressAsync(New("Depot", false));
        Assert.Equal("SW1A 1AA", office.ZipPostcode);

        var all = await AddressCommand.GetAddressesAsync(new AddressQuery { OwnerCustomerId = customer, SkipCache = true });
        Assert.Equal([depot.Id, office.Id], all.Select(a => a.Id));
        Assert.Equal([office.Id], (await AddressCommand.GetAddressesAsync(new AddressQuery
            { OwnerCustomerId = customer, AddressPurposes = [AddressPurpose.Billing], SkipCache = true })).Select(a => a.Id));

        depot.Name = "Main depot";
        Assert.Equal("Main depot", (await AddressCommand.UpdateAddressAsync(depot)).Name);
        Assert.True(await AddressCommand.DeleteAddressAsync(office.Id));
        var left = await AddressCommand.GetAddressesAsync(new AddressQuery { OwnerCustomerId = customer, SkipCache = true });
        Assert.Equal(["Main depot"], left.Select(a => a.Name));
    }

    [Fact]
    public async Task A_new_default_billing_address_takes_the_flag_from_the_owner_s_other_one()
    {
        var customer = Random.Shared.NextInt64(1, long.MaxValue);
        Address Billing() => new() { CountryId = 44, OwnerCustomerId = customer, IsDefaultCustomerBillingAddress = true };
        var first = await AddressCommand.CreateAddressAsync(Billing());
        var second = await AddressCommand.CreateAddressAsync(Billing());

        using var db = new DbCentre();
        var owners = await db.AddressOwnerCustomerAssociations.Query("CustomerId = @customer", new { customer })
            .FetchEnumerableAsync();
        Assert.Equal([(first.Id, false), (second.Id, true)],
            owners.Select(o => (o.AddressId, o.IsDefaultBilling)).Order());
    }

    [Fact]
    public async Task An_address_without_owner_or_country_is_not_created()
    {
        Assert.Null(await AddressCommand.CreateAddressAsync(new Address { CountryId = 44 }));
        Assert.Null(await AddressCommand.CreateAddressAsync(new Address { OwnerCustomerId = 1 }));
    }
}
