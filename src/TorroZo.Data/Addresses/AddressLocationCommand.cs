/*
 * Finds or records administrative locations within a country, working from geocoded addresses.
 * FindAddressLocationAsync resolves the country by id or by name, then matches a location by short
 * or long name, level and town flag. SaveAddressLocationAsync walks a list of GoogleGeoAddress
 * results inside one transaction and builds a comma-joined long name for each. It reuses a stored
 * location when one matches and otherwise inserts a row, taking the level from the address
 * component types. It returns the distinct locations found or created, in input order.
 */
using TorroZo.Common;
using TorroZo.Common.Addresses;
using TorroZo.Common.Directory;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Addresses;

public class AddressLocationCommand
{
    public static async Task<AddressLocation?> FindAddressLocationAsync(string locationName, string countryName,
        int level, bool isTownCity = false, long countryId = 0)
    {
        // Needs a country name or a positive countryId, a non-empty location name and a
        // non-negative level; otherwise null is returned.
        if (countryName.IsNotNullOrEmpty() || countryId > 0)
        {
            if (locationName.IsNotNullOrEmpty() && level >= 0)
            {
                using (var db = new DbCentre())
                {
                    // A positive countryId skips the lookup by country name. A name with no match
                    // leaves it at 0, and then no location search runs.
                    if (countryId <= 0)
                    {
                        var country = await db.Countries
                            .Query(@"name = @countryName", new { countryName })
                            .FetchAsync<Country>();
                        countryId = country?.Id ?? 0;
                    }

                    if (countryId > 0)
                    {
                        var filterString = " countryId = @countryId";
                        if (locationName.IsNotNullOrEmpty())
                        {
                            // The name may match either the short or the long form.
                            filterString += " and (shortname = @locationName or longName = @locationName)";
                        }

                        // Level 0 means any level, because the administrativeAreaLevel condition
                        // is added only for levels above zero.
                        if (level > 0)
                        {
                            filterString += " and administrativeAreaLevel = @level";
                        }

                        // ISNULL counts a NULL isTownCity as 0, so a row with no flag matches only
                        // when isTownCity is false.
                        filterString += " and ISNULL(isTownCity,0) = @isTownCity";
                        var locations = await db.AddressLocations.Query(filterString, new
                        {
                            locationName,
                            level,
                            isTownCity,
                            countryId
                        }).FetchAsync<AddressLocation, AddressLocationCollection>();
                        if (locations?.Count > 0)
                        {
                            // When several rows match, the first one returned is used.
                            return locations.FirstOrDefault();
                        }
                    }
                }
            }
        }

        return null;
    }

    public static async Task<AddressLocation?> GetAddressLocationAsync(long locationId)
    {
        if (locationId > 0)
        {
            using (var db = new DbCentre())
            {
                return await db.AddressLocations
                    .Query("Id = @locationID", new { locationId })
                    .FetchAsync<AddressLocation>();
            }
        }

        return null;
    }

    public static async Task<AddressLocationCollection?> SaveAddressLocationAsync(List<GoogleGeoAddress> addressList)
    {
        // An empty list returns null rather than an empty collection.
        if (addressList.Count == 0)
        {
            return null;
        }

        var ret = new AddressLocationCollection();
        // Holds the last country looked up, so consecutive addresses in the same country reuse its
        // Id without another query.
        Country? lastCountry = null;
        using (var db = new DbCentre())
        {
            using (var transaction = await db.GetDbTransactionAsync())
            {
                foreach (var address in addressList)
                {
                    // An address with neither a county/province name nor a town name is skipped.
                    if (!address.CountyProvinceName.IsNullOrEmpty() || !address.TownCityName.IsNullOrEmpty())
                    {
                        // The long name is built from the inside out. For example, town T, county
                        // C and country N give "T,C,N"; with no town it is "C,N".
                        var name = address.CountryName;
                        if (address.CountyProvinceName.IsNotNullOrEmpty())
                        {
                            name = $"{address.CountyProvinceName},{name}";
                        }

                        if (address.TownCityName.IsNotNullOrEmpty())
                        {
                            name = $"{address.TownCityName},{name}";
                        }

                        long countryId = 0;
                        // The country is queried again only when its full name differs from the
                        // cached one. If that query finds nothing, lastCountry becomes null and
                        // countryId 0, so the address is skipped.
                        if (lastCountry is null || lastCountry.Name != address.CountryFullName)
                        {
                            lastCountry = await db.Countries
                                .Query(@"name = @countryName", new { countryName = address.CountryFullName })
                                .FetchAsync<Country>();
                            countryId = lastCountry?.Id ?? 0;
                        }
                        else
                        {
                            countryId = lastCountry.Id;
                        }

                        // An address whose long name is already in the result is skipped, so
                        // repeated input adds one location.
                        if (countryId != 0 && !ret.Any(p => p.LongName == name))
                        {
                            // Searches by the long name at any level (0) and passes the known
                            // countryId, so no second country query runs. The town flag comes from
                            // TownCityFullName.
                            var loc = await FindAddressLocationAsync(name, address.CountryFullName, 0,
                                address.TownCityFullName.IsNotNullOrEmpty() ? true : false, countryId);

                            if (loc is not null)
                            {
                                // Different names can resolve to the same stored row, so the Id is
                                // checked before adding.
                                if (!ret.Any(p => p.Id == loc.Id))
                                {
                                    ret.Add(loc);
                                }
                            }
                            else
                            {
                                // ShortName is the town name, or the county/province when there is
                                // no town. A town gets level 3 and IsTownCity true; otherwise the
                                // level is worked out below.
                                var newLoc = new AddressLocation
                                {
                                    CountryId = countryId,
                                    Status = EntityStatus.Active,
                                    ShortName = address.TownCityName ?? address.CountyProvinceName,
                                    LongName = name,
                                    AdministrativeAreaLevel = address.TownCityName.IsNotNullOrEmpty() ? 3 : 0,
                                    IsTownCity = address.TownCityName.IsNotNullOrEmpty() ? true : false
                                };
                                // For an address without a town, the level comes from the most
                                // specific administrative_area_level type among its components,
                                // checked 3, then 2, then 1. With none of them, or with no
                                // components, it stays 0.
                                if (newLoc.AdministrativeAreaLevel == 0)
                                {
                                    var level = 0;
                                    if (address.AddressComponents != null)
                                    {
                                        if (address.AddressComponents.Any(item =>
                                                item.Types is not null &&
                                                item.Types.Contains("administrative_area_level_3")))
                                        {
                                            level = 3;
                                        }
                                        else if (address.AddressComponents.Any(item =>
                                                     item.Types is not null &&
                                                     item.Types.Contains("administrative_area_level_2")))
                                        {
                                            level = 2;
                                        }
                                        else if (address.AddressComponents.Any(item =>
                                                     item.Types is not null &&
                                                     item.Types.Contains("administrative_area_level_1")))
                                        {
                                            level = 1;
                                        }
                                    }

                                    newLoc.AdministrativeAreaLevel = level;
                                }

                                var newLocId = await
                                    db.AddressLocations
                                        .Insert(newLoc, grabKey: true)
                                        .ExecuteInsertAsync();
                                // A non-positive key leaves this address out of the result.
                                if (newLocId > 0)
                                {
                                    newLoc.Id = newLocId;
                                    ret.Add(newLoc);
                                }
                            }
                        }
                    }
                }

                // One commit covers every insert made in the loop.
                transaction.Commit();
            }
        }

        return ret;
    }
}
