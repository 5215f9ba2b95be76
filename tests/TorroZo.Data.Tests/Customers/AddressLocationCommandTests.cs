/*
 * Checks that geocoded addresses are saved as address locations, each with a long name joined from
 * town, county and country code, an administrative level and a town flag. It also checks that
 * saving the same input again returns the same ids. Finally it checks that a saved location can be
 * found by name, country full name and level, or by id.
 */
using TorroZo.Common.Addresses;
using TorroZo.Common.Directory;
using TorroZo.Data.Addresses;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class AddressLocationCommandTests
{
    [Fact]
    public async Task Geocoded_towns_and_counties_are_saved_once_and_found_by_name()
    {
        // A new country name on each run keeps this country row and the name lookups apart from
        // rows that other tests leave in the shared database.
        var countryName = $"Land {Guid.NewGuid():N}";
        using var db = new DbCentre();
        var country = await db.Countries.Insert(new Country { Name = countryName, Status = EntityStatus.Active })
            .ExecuteInsertAsync();
        List<GoogleGeoAddress> geocoded =
        [
            new() { TownCityName = "Leeds", TownCityFullName = "Leeds", CountyProvinceName = "West Yorkshire",
                CountryName = "LD", CountryFullName = countryName },
            new() { CountyProvinceName = "Kent", CountryName = "LD", CountryFullName = countryName,
                AddressComponents = [new() { Types = ["administrative_area_level_2", "political"] }] }
        ];

        var saved = await AddressLocationCommand.SaveAddressLocationAsync(geocoded);
        // The town entry gets level 3 and "Leeds,West Yorkshire,LD". The county-only entry, whose
        // one component is typed administrative_area_level_2, gets level 2 and "Kent,LD".
        Assert.Equal([("Leeds,West Yorkshire,LD", 3, true), ("Kent,LD", 2, false)],
            saved.Select(l => (l.LongName, l.AdministrativeAreaLevel, l.IsTownCity)));
        Assert.Equal(saved.Select(l => l.Id), (await AddressLocationCommand.SaveAddressLocationAsync(geocoded))
            .Select(l => l.Id));

        var kent = await AddressLocationCommand.FindAddressLocationAsync("Kent", countryName, 2);
        Assert.Equal((saved[1].Id, country), (kent.Id, kent.CountryId));
        // The same name at level 3 finds nothing, so the level is part of the match.
        Assert.Null(await AddressLocationCommand.FindAddressLocationAsync("Kent", countryName, 3));
        Assert.Equal("Leeds", (await AddressLocationCommand.GetAddressLocationAsync(saved[0].Id)).ShortName);
    }
}
