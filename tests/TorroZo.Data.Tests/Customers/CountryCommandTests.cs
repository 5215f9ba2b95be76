using TorroZo.Common.Directory;
using TorroZo.Data.Countries;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class CountryCommandTests
{
    private static async Task<long[]> CountriesAsync(params EntityStatus[] statuses)
    {
        using var db = new DbCentre();
        var ids = new List<long>();
        foreach (var status in statuses)
            ids.Add(await db.Countries.Insert(new Country { Name = $"C{Guid.NewGuid():N}", Status = status })
                .ExecuteInsertAsync());
        return [.. ids];
    }

    [Fact]
    public async Task An_account_s_countries_are_set_to_the_active_ones_given_and_reset()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var ids = await CountriesAsync(EntityStatus.Active, EntityStatus.Active, EntityStatus.Inactive);
        var (a, b, off) = (ids[0], ids[1], ids[2]);

        var enabled = await CountryCommand.AssociateCountryToAccountAsync(account, [a, b, off]);
        Assert.Equal([a, b], enabled.Select(c => c.Id).Order());
        Assert.Equal([b], (await CountryCommand.AssociateCountryToAccountAsync(account, [b])).Select(c => c.Id));
        Assert.Equal([b], (await CountryCommand.GetEnabledCountriesByAccountAsync(account, true)).Select(c => c.Id));
        var system = (await CountryCommand.GetAllCountriesInSystemAsync(true)).Select(c => c.Id).ToList();
        Assert.True(system.Contains(a) && !system.Contains(off));
        Assert.Empty(await CountryCommand.AssociateCountryToAccountAsync(0, [a]));
    }

    [Fact]
    public async Task A_shipping_method_s_excluded_countries_are_not_enabled_until_included_again()
    {
        var method = Random.Shared.NextInt64(1, long.MaxValue);
        var countries = await CountriesAsync(EntityStatus.Active, EntityStatus.Active);

        Assert.Empty(await CountryCommand.AssociateCountryToShippingMethodAsync(method, countries, isExclusion: true));
        var included = await CountryCommand.AssociateCountryToShippingMethodAsync(method, countries);
        Assert.Equal(countries, included.Select(c => c.Id).Order());
        Assert.Equal([countries[1]], (await CountryCommand.AssociateCountryToShippingMethodAsync(method, [countries[1]]))
            .Select(c => c.Id));
    }
}
