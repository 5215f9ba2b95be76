/*
 * Covers linking countries to an account and to a shipping method. Each country row is inserted
 * directly with a unique name. Associating a set of countries replaces the earlier set, and the
 * call returns only the active countries of the new set.
 */
using TorroZo.Common.Directory;
using TorroZo.Data.Countries;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class CountryCommandTests
{
    private readonly long _owner = Random.Shared.NextInt64(1, long.MaxValue);

    private static async Task<long> CountryAsync(EntityStatus status = EntityStatus.Active)
    {
        using var db = new DbCentre();
        return await db.Countries.Insert(new Country { Name = $"C{Guid.NewGuid():N}", Status = status }).ExecuteInsertAsync();
    }

    [Fact]
    public async Task An_account_s_countries_are_set_to_the_active_ones_given_and_reset()
    {
        var (a, b, off) = (await CountryAsync(), await CountryAsync(), await CountryAsync(EntityStatus.Inactive));

        // The inactive country is left out of the returned list.
        var enabled = await CountryCommand.AssociateCountryToAccountAsync(_owner, [a, b, off]);
        Assert.Equal([a, b], enabled.Select(c => c.Id).Order());
        // Associating only b replaces the earlier a and b rather than adding to them.
        Assert.Equal([b], (await CountryCommand.AssociateCountryToAccountAsync(_owner, [b])).Select(c => c.Id));
        Assert.Equal([b], (await CountryCommand.GetEnabledCountriesByAccountAsync(_owner, true)).Select(c => c.Id));
        var system = (await CountryCommand.GetAllCountriesInSystemAsync(true)).Select(c => c.Id).ToList();
        // The system list holds active countries and leaves out the inactive one.
        Assert.True(system.Contains(a) && !system.Contains(off));
        // Account id 0 gives an empty list.
        Assert.Empty(await CountryCommand.AssociateCountryToAccountAsync(0, [a]));
    }

    [Fact]
    public async Task A_shipping_method_s_excluded_countries_are_not_enabled_until_included_again()
    {
        long[] both = [await CountryAsync(), await CountryAsync()];

        // Countries passed with isExclusion true return none enabled. Passing them again without
        // the flag includes both, and passing one country alone replaces the set with that one.
        Assert.Empty(await CountryCommand.AssociateCountryToShippingMethodAsync(_owner, both, isExclusion: true));
        Assert.Equal(both, (await CountryCommand.AssociateCountryToShippingMethodAsync(_owner, both)).Select(c => c.Id).Order());
        Assert.Equal([both[1]], (await CountryCommand.AssociateCountryToShippingMethodAsync(_owner, [both[1]])).Select(c => c.Id));
    }
}
