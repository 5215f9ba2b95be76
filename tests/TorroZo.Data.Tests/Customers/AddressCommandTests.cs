/*
 * Exercises AddressCommand for one random customer per test instance, held in _customer. Addresses
 * are created through CreateAsync, listed by owner and purpose through NamesAsync, then updated
 * and deleted. The owner links live in separate contact and customer association tables, and
 * several tests read those tables through DbCentre to check the default flags. The last test
 * rebuilds and indexes the customer's address cache. It then requires every query to give the same
 * ids and total from the cache as from the database with SkipCache set.
 */
using TorroZo.Common.Addresses;
using TorroZo.Data.Addresses;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class AddressCommandTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own customer id.
    /// </summary>
    private readonly long _customer = Random.Shared.NextInt64(1, long.MaxValue);

    /// <summary>
    /// The billing flag sets both IsBillingAddress and the customer's default billing flag.
    /// </summary>
    private Task<Address> CreateAsync(string name, bool billing) => AddressCommand.CreateAddressAsync(new Address
    {
        Name = name, CountryId = 44, ZipPostcode = "sw1a 1aa", OwnerCustomerId = _customer, IsBillingAddress = billing,
        IsDefaultCustomerBillingAddress = billing
    });

    /// <summary>
    /// SkipCache sends the query to the database; with no purposes given, every address of the
    /// customer comes back.
    /// </summary>
    private async Task<IEnumerable<string>> NamesAsync(params AddressPurpose[] purposes) =>
        (await AddressCommand.GetAddressesAsync(new AddressQuery
            { OwnerCustomerId = _customer, AddressPurposes = [.. purposes], SkipCache = true })).Select(a => a.Name);

    [Fact]
    public async Task Addresses_are_created_for_owners_listed_by_purpose_updated_and_deleted()
    {
        var office = await CreateAsync("Office", true);
        var depot = await CreateAsync("Depot", false);
        // The postcode is stored in upper case.
        Assert.Equal("SW1A 1AA", office.ZipPostcode);

        Assert.Equal(["Depot", "Office"], await NamesAsync());
        // The Billing purpose keeps only the address created with the billing flag.
        Assert.Equal(["Office"], await NamesAsync(AddressPurpose.Billing));
        // A country filter that none of the customer's addresses match gives an empty result.
        Assert.Empty(await AddressCommand.GetAddressesAsync(new AddressQuery
            { OwnerCustomerId = _customer, CountryId = 353, SkipCache = true }));
        depot.Name = "Main depot";
        depot.AddressLocationId = 7;
        Assert.Equal("Main depot", (await AddressCommand.UpdateAddressAsync(depot)).Name);
        // The location id set in the update is stored and can be used as a filter.
        Assert.Equal(depot.Id, (await AddressCommand.GetAddressesAsync(new AddressQuery
            { OwnerCustomerId = _customer, AddressLocationId = 7, SkipCache = true })).Single().Id);
        Assert.True(await AddressCommand.DeleteAddressAsync(office.Id));
        // Deletion is soft: the address still loads with Deleted status, but it leaves the
        // listing.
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
        // Creating a second default billing address clears the flag on the first, so only the
        // newer address keeps it; Order sorts the tuples by address id.
        Assert.Equal([(first.Id, false), (second.Id, true)], owners.Select(o => (o.AddressId, o.IsDefaultBilling)).Order());
    }

    [Fact]
    public async Task Deleting_an_address_from_one_owner_leaves_it_to_the_others()
    {
        var contact = Random.Shared.NextInt64(1, long.MaxValue);
        var shared = await AddressCommand.CreateAddressAsync(new Address
            { Name = "Shared", CountryId = 44, OwnerCustomerId = _customer, OwnerContactId = contact });

        // Deleting with an owner contact id removes only that contact's link, so the address stays
        // Active and the customer still lists it.
        Assert.True(await AddressCommand.DeleteAddressAsync(shared.Id, deleteFromOwnerContactId: contact));
        Assert.Equal(EntityStatus.Active, (await AddressCommand.GetAddressAsync(shared.Id)).Status);
        Assert.Equal(["Shared"], await NamesAsync());
        Assert.Empty(await AddressCommand.GetAddressesAsync(new AddressQuery { OwnerContactId = contact, SkipCache = true }));
    }

    [Fact]
    public async Task Updating_an_address_changes_or_clears_its_default_flags_for_its_contact_and_customer()
    {
        var contact = Random.Shared.NextInt64(1, long.MaxValue);
        var home = await AddressCommand.CreateAddressAsync(new Address
        {
            Name = "Home", CountryId = 44, OwnerCustomerId = _customer, OwnerContactId = contact,
            IsDefaultContactAddress = true, IsDefaultCustomerBillingAddress = true
        });
        // Only the shipping flag is set on the object before the update.
        home.IsDefaultContactShippingAddress = true;
        await AddressCommand.UpdateAddressAsync(home);

        using var db = new DbCentre();
        var forContact = await db.AddressOwnerContactAssociations.Query("ContactId = @contact", new { contact }).FetchAsync();
        var forCustomer = await db.AddressOwnerCustomerAssociations.Query("CustomerId = @_customer", new { _customer }).FetchAsync();
        // After the update, the contact link has the shipping default but not the general default,
        // and the customer link has lost its billing default.
        Assert.Equal((false, true), (forContact.IsDefault, forContact.IsDefaultShipping));
        Assert.False(forCustomer.IsDefaultBilling);
    }

    [Fact]
    public async Task Cached_addresses_are_filtered_and_paged_as_the_database_does()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var office = await CreateAsync("Office", true);
        var depot = await CreateAsync("Depot", false);
        (depot.AddressLocationId, depot.AddressLine1) = (7, "1 High St");
        await AddressCommand.UpdateAddressAsync(depot);
        // This address belongs only to the account, so it never appears in this customer's
        // results.
        await AddressCommand.CreateAddressAsync(new Address { Name = "Head office", CountryId = 44, OwnerAccountId = account });
        // This address belongs to the customer, a contact and the account, so it is the one the
        // account-owner and all-owners queries can match.
        var home = await AddressCommand.CreateAddressAsync(new Address { Name = "Home", CountryId = 44, OwnerCustomerId = _customer,
            OwnerContactId = Random.Shared.NextInt64(1, long.MaxValue), OwnerAccountId = account });
        // The cache is rebuilt from the database and indexed under the customer's index id before
        // the cached reads below.
        await (await AddressCommand.RebuildCustomerAddressesCacheAsync(_customer))
            .IndexItAsync(AddressCollection.GetAddressesByCustomerIndexId(_customer));

        // Each query covers one filter, flag or page size.
        foreach (var query in new AddressQuery[]
                 {
                     new() { Status = EntityStatus.Deleted }, new() { AddressLocationId = 7 }, new() { PageSize = 1 },
                     new() { OwnerAccountId = account }, new() { OwnerAccountId = account, RequireMatchAllOwners = true },
                     new() { NameKeywords = "high st" }, new() { AccountAddressOnly = true }, new() { CustomerAddressOnly = true }
                 })
        {
            // Every query is scoped to this customer; the first read may be served from the cache,
            // and the second, with SkipCache set, goes to the database.
            query.OwnerCustomerId = _customer;
            var cached = await AddressCommand.GetAddressesAsync(query);
            query.SkipCache = true;
            var stored = await AddressCommand.GetAddressesAsync(query);
            // The ids are sorted so only the set is compared, and the totals must match too, which
            // checks paging with page size 1.
            Assert.Equal(stored.Select(a => a.Id).Order(), cached.Select(a => a.Id).Order());
            Assert.Equal(stored.TotalRecordsCount, cached.TotalRecordsCount);
        }
        // Without SkipCache, the customer's listing holds its three addresses but not the
        // account-only one.
        Assert.Equal([office.Id, depot.Id, home.Id], (await AddressCommand.GetAddressesAsync(new AddressQuery { OwnerCustomerId = _customer }))
            .Select(a => a.Id).Order());
    }
}
