using TorroZo.Common.Addresses;
using TorroZo.Data.Addresses;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class AddressCommandTests
{
    private readonly long _customer = Random.Shared.NextInt64(1, long.MaxValue);

    private Task<Address> CreateAsync(string name, bool billing) => AddressCommand.CreateAddressAsync(new Address
    {
        Name = name, CountryId = 44, ZipPostcode = "sw1a 1aa", OwnerCustomerId = _customer, IsBillingAddress = billing,
        IsDefaultCustomerBillingAddress = billing
    });

    private async Task<IEnumerable<string>> NamesAsync(params AddressPurpose[] purposes) =>
        (await AddressCommand.GetAddressesAsync(new AddressQuery
            { OwnerCustomerId = _customer, AddressPurposes = [.. purposes], SkipCache = true })).Select(a => a.Name);

    [Fact]
    public async Task Addresses_are_created_for_owners_listed_by_purpose_updated_and_deleted()
    {
        var office = await CreateAsync("Office", true);
        var depot = await CreateAsync("Depot", false);
        Assert.Equal("SW1A 1AA", office.ZipPostcode);

        Assert.Equal(["Depot", "Office"], await NamesAsync());
        Assert.Equal(["Office"], await NamesAsync(AddressPurpose.Billing));
        Assert.Empty(await AddressCommand.GetAddressesAsync(new AddressQuery
            { OwnerCustomerId = _customer, CountryId = 353, SkipCache = true }));
        depot.Name = "Main depot";
        depot.AddressLocationId = 7;
        Assert.Equal("Main depot", (await AddressCommand.UpdateAddressAsync(depot)).Name);
        Assert.Equal(depot.Id, (await AddressCommand.GetAddressesAsync(new AddressQuery
            { OwnerCustomerId = _customer, AddressLocationId = 7, SkipCache = true })).Single().Id);
        Assert.True(await AddressCommand.DeleteAddressAsync(office.Id));
        Assert.Equal(EntityStatus.Deleted, (await AddressCommand.GetAddressAsync(office.Id)).Status);
        Assert.Equal(["Main depot"], await NamesAsync());
        Assert.Null(await AddressCommand.CreateAddressAsync(new Address { CountryId = 44 }));
    }

    [Fact]
    public async Task A_new_default_billing_address_takes_the_flag_from_the_owner_s_other_one()
    {
        var first = await CreateAsync("First", true);
        var second = await CreateAsync("Second", true);

        using var db = new DbCentre();
        var owners = await db.AddressOwnerCustomerAssociations.Query("CustomerId = @_customer", new { _customer })
            .FetchEnumerableAsync();
        Assert.Equal([(first.Id, false), (second.Id, true)], owners.Select(o => (o.AddressId, o.IsDefaultBilling)).Order());
    }
}
