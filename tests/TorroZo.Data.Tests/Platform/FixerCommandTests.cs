/*
 * Runs FixerCommand's searches for inconsistent data. Each test inserts a broken row and a sound
 * row with raw SQL, runs the search, and checks that the broken row is reported and the sound one
 * is not. Contains is used because earlier rows in the shared tables may also be reported.
 */
using TorroZo.Common.Sites;
using TorroZo.Data.Platform;
using TorroZo.Data.Sites;

namespace TorroZo.Data.Tests.Platform;

[Collection("db")]
public class FixerCommandTests
{
    /// <summary>
    /// The SQL gets "returning id" appended, and the generated ids come back in the order of the
    /// values list.
    /// </summary>
    private static async Task<long[]> InsertAsync(DbCentre db, string sql) =>
        (await db.FetchEnumerableAsync<long>(sql + " returning id")).ToArray();

    [Fact]
    public async Task Customers_without_a_primary_contact_or_default_addresses_are_found_and_sound_ones_are_not()
    {
        using var db = new DbCentre();
        // The first customer has no primary contact and no billing address, while the second has
        // every reference set.
        var customers = await InsertAsync(db, "insert into Customers (status, associatedPrimaryContactId, " +
            "defaultBillingAddressId, defaultShippingAddressId, defaultPremiseAddressId) values (10, null, null, 1, 1), " +
            "(10, 1, 1, 1, 1)");
        var (broken, sound) = (customers[0], customers[1]);
        // Both customers get the same contact, address and owner link, so the only difference
        // between them is the columns set above.
        foreach (var customer in customers)
        {
            await db.ExecuteAsync("insert into Contacts (status, associatedCustomerId) values (10, @customer)", new { customer });
            var address = (await InsertAsync(db,
                $"insert into Addresses (status, ownerCustomerId, isStaticAddress) values (10, {customer}, false)"))[0];
            await db.ExecuteAsync("insert into AddressOwners_Customers (addressId, customerId) values (@address, @customer)",
                new { address, customer });
        }

        var withoutContact = (await FixerCommand.GetAllCustomersWithNoPrimaryContact()).Select(c => c.Id).ToList();
        var withoutAddresses = (await FixerCommand.GetAllCustomersWithNoDefaultPrimaryAddresses()).Select(c => c.Id).ToList();

        Assert.Contains(broken, withoutContact);
        Assert.DoesNotContain(sound, withoutContact);
        Assert.Contains(broken, withoutAddresses);
        Assert.DoesNotContain(sound, withoutAddresses);
    }

    [Fact]
    public async Task Site_products_without_routes_and_routes_without_category_are_found_and_sound_ones_are_not()
    {
        using var db = new DbCentre();
        // products[1] gets a primary route with a URL. products[0] gets only routes without those,
        // and it is still reported below as having no routes.
        var products = await InsertAsync(db, "insert into OSiteProducts (status) values (10), (10)");
        await db.ExecuteAsync("insert into OSiteRoutes (status, productId, isPrimary, urlExpression) " +
                              "values (10, @id, true, 'shoes')", new { id = products[1] });
        var routes = await InsertAsync(db, "insert into OSiteRoutes (status, productId, entityCategoryId) " +
                                           $"values (10, {products[0]}, null), (10, {products[0]}, 3)");
        // A permalink route created through OSiteRouteCommand has no category, so the search must
        // report it too.
        var made = await OSiteRouteCommand.CreatePermalinkRouteAsync(new OSiteRoute
            { SiteId = Random.Shared.NextInt64(1, long.MaxValue), ProductId = products[1], UrlExpression = "boots" });

        var withoutRoutes = (await FixerCommand.GetAllSiteProductsWithNoRoutesAsync()).Select(p => p.Id).ToList();
        var withoutCategory = (await FixerCommand.GetAllSiteProductRoutesWithNoEntityCategoryAsync()).Select(r => r.Id).ToList();

        Assert.Contains(products[0], withoutRoutes);
        Assert.DoesNotContain(products[1], withoutRoutes);
        Assert.Contains(routes[0], withoutCategory);
        Assert.Contains(made.Id, withoutCategory);
        // The route given category 3 has a category and is not reported.
        Assert.DoesNotContain(routes[1], withoutCategory);
    }
}
