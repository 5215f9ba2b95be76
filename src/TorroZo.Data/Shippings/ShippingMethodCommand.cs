/*
 * Reads and writes shipping methods and their links to sites, countries, address locations and
 * sales channels, with PlatformIndex used as a cache in front of the database behind DbCentre.
 * Cached reads first try the index under a key built by ShippingMethodCollection helpers. On a
 * miss or when skipCache is set they query the database and write the result back under the same
 * key. Writes run in a transaction, commit, reread the row from the database with skipCache set so
 * the index is refreshed, and queue a Shipping job for the changed id.
 * GetEligibleShippingMethodsAsync geocodes a postcode with Google and merges inclusion and
 * exclusion rows from four link tables to filter and order methods. The Associate methods bring
 * one link table in line with a requested id list by inserting, deleting and updating rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Addresses;
using TorroZo.Common.Directory;
using TorroZo.Common.Shipping;
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.GoogleUtils;
using TorroZo.Restme.GoogleUtils.Models;

namespace TorroZo.Data.Shippings
{
    /// <summary>
    /// Holds only static methods and no fields. Each call opens its own DbCentre, so calls share
    /// nothing except the index and the database.
    /// </summary>
    public class ShippingMethodCommand
    {
        #region shipping methods


        /// <summary>
        ///  get shipping methods by specifying accountid, and filter the results through statuses
        /// </summary>
        /// <param name="accountId">accountid</param>
        /// <param name="statuses">statuses to filter the results</param>
        /// <param name="countryId">country id</param>
        /// <param name="addressLocations">locations</param>
        public static async Task<ShippingMethodCollection?> GetShippingMethodsAsync(
            long accountId,
            EntityStatus[] statuses = default(EntityStatus[]),
            long countryId = 0,
            long siteId = 0,
            List<AddressLocation> addressLocations = null,
            long salesChannelId = 0,
            bool skipCache = false
        )
        {
            // A non-positive account id returns an empty collection, never null, and touches
            // neither the index nor the database.
            if (accountId <= 0)
            {
                return new ShippingMethodCollection();
            }
            
            // The index is read only when skipCache is false and no address locations are given.
            // No index key encodes a location filter, so location-filtered results are always
            // queried fresh.
            if (!skipCache)
            {
                // Both a null list and an empty list of address locations take the cached path.
                if (!(addressLocations != null && addressLocations?.Count > 0))
                {
                    var idxCode = string.Empty;
                    // A key is chosen only when at most one of country, site and sales channel is
                    // set. For example, countryId 5 with siteId 0 and salesChannelId 0 picks the
                    // account-and-country key. countryId 5 together with siteId 3 matches no
                    // branch, leaves idxCode empty and falls through to the database.
                    if (countryId <= 0 && siteId <= 0 && salesChannelId <= 0)
                    {
                        idxCode = ShippingMethodCollection.GetShippingMethodsByAccountIndex(accountId);
                    }
                    else if (countryId > 0 && siteId <= 0 && salesChannelId <= 0)
                    {
                        idxCode = ShippingMethodCollection.GetShippingMethodsByCountryIndexId(accountId, countryId);
                    }
                    else if (countryId <= 0 && siteId > 0 && salesChannelId <= 0)
                    {
                        idxCode = ShippingMethodCollection.GetShippingMethodsBySiteIndexId(siteId);
                    }
                    else if (countryId <= 0 && siteId <= 0 && salesChannelId > 0)
                    {
                        idxCode = ShippingMethodCollection.GetShippingMethodsBySalesChannelId(salesChannelId);
                    }

                    // An empty key skips the index entirely and continues to the database query
                    // below.
                    if (idxCode.IsNotNullOrEmpty())
                    {
                        var methods = await PlatformIndex.GetFromIndexAsync<ShippingMethod, ShippingMethodCollection>(
                            idxCode,
                            null
                        );

                        if (methods?.Count >= 0)
                        {
                            // The cached collection holds every status, because the database path
                            // stores its result before filtering by status. The status filter is
                            // therefore applied here in memory. A null or empty statuses array
                            // keeps every item, while statuses [Enabled] keeps only enabled
                            // methods.
                            var skippingMethods =
                                methods != null
                                    ? methods.Where(item =>
                                        !(statuses?.Length > 0) || statuses.Contains(item.Status))
                                    : null;
                            if (skippingMethods != null && skippingMethods.Count() >= 0)
                            {
                                // A new collection is built so that TotalRecordsCount reports the
                                // filtered count, not the cached total. For example, 7 cached
                                // items with 3 enabled and statuses [Enabled] give a count of 3.
                                var ret = new ShippingMethodCollection();
                                ret.AddRange(skippingMethods);
                                ret.TotalRecordsCount = skippingMethods.Count();
                                return ret;
                            }
                        }
                    }
                }
            }

            // Reached when skipCache is set, when locations are given, when filters are combined,
            // or when the index read does not return.
            using (var db = new DbCentre())
            {
                // The query always starts scoped to the account. Each positive filter id appends
                // one more AND condition to it.
                var whereClause = $"AccountId = @AccountId";

                if (countryId > 0)
                {
                    // A method passes the country test in any of three cases: it has no country
                    // rows at all, it has a non-exclusion row for this country, or it has an
                    // exclusion row for some other country. ISNULL treats a null IsExclusion as 0,
                    // which counts as an inclusion.
                    whereClause +=
                        " and ( (select count(shippingMethodId) from ShippingMethods_Countries where shippingMethodId=id)=0 or " +
                        " (  (select count(ShippingMethodId) from ShippingMethods_Countries where ShippingMethodId = ShippingMethods.id and CountryId=@countryId and ISNULL(IsExclusion,0) =0 ) > 0" +
                        " or   (select count(ShippingMethodId) from ShippingMethods_Countries where ShippingMethodId = ShippingMethods.id and CountryId<>@countryId and ISNULL(IsExclusion,0)=1 ) > 0  ))";
                }

                if (siteId > 0)
                {
                    // A method with no site rows is treated as available on every site. Otherwise
                    // it needs a non-exclusion row for the requested site, and an exclusion row
                    // for that site does not qualify.
                    whereClause +=
                        " and ((select count(shippingMethodId) from ShippingMethods_Sites where shippingMethodId=id)=0 or (id in (select shippingMethodId from ShippingMethods_Sites where siteId=@SiteId and ISNULL(IsExclusion,0) = 0)))";
                }

                if (salesChannelId > 0)
                {
                    // Same rule as the site clause, applied to ShippingMethods_SalesChannels:
                    // either no rows exist for the method, or a non-exclusion row exists for the
                    // requested channel.
                    whereClause +=
                        " and ((select count(shippingMethodId) from ShippingMethods_SalesChannels where shippingMethodId=id)=0 or (id in (select shippingMethodId from ShippingMethods_SalesChannels where salesChannelId=@SalesChannelId and ISNULL(IsExclusion,0) = 0)))";
                }

                if (addressLocations?.Count>0)
                {
                    // The location condition is a parenthesised AND of one sub-select per
                    // location. A method passes only if none of the given locations is linked to
                    // it as an exclusion. Inclusion rows, or no rows at all, do not affect it.
                    whereClause +=" and (";
                    foreach (var location in addressLocations)
                    {
                        // Each location id is written into the SQL text as a number rather than
                        // bound as a parameter.
                        whereClause += $" (select count(addressLocationId) from ShippingMethods_AddressLocations al where al.ShippingMethodId = Id and al.isExclusion = 1 and al.addressLocationId={location.Id} ) = 0";
                        // Adds " and " between terms but not after the last one, so three
                        // locations give (A and B and C).
                        if (addressLocations.IndexOf(location) != addressLocations.Count - 1)
                        {
                            whereClause += " and ";
                        }
                    }

                    whereClause += " )";
                }

                // Results are ordered by SortOrder, then by Name. The anonymous object binds the
                // @AccountId, @countryId, @SiteId and @SalesChannelId placeholders used in the
                // clauses by name.
                var ret = await db.ShippingMethods
                    .Query(whereClause, "SortOrder asc, Name Asc")
                    .Params(new { accountId, countryId, siteId, salesChannelId })
                    .FetchAsync<ShippingMethod, ShippingMethodCollection>();
                // The key selection here mirrors the one on the cached path, so the next cached
                // read finds this result.
                if (addressLocations == null || !(addressLocations?.Count > 0))
                {
                    var idxCode = string.Empty;
                    if (countryId <= 0 && siteId <= 0 && salesChannelId <= 0)
                    {
                        idxCode = ShippingMethodCollection.GetShippingMethodsByAccountIndex(accountId);
                    }
                    else if (countryId > 0 && siteId <= 0 && salesChannelId <= 0)
                    {
                        idxCode = ShippingMethodCollection.GetShippingMethodsByCountryIndexId(accountId, countryId);
                    }
                    else if (countryId <= 0 && siteId > 0 && salesChannelId <= 0)
                    {
                        idxCode = ShippingMethodCollection.GetShippingMethodsBySiteIndexId(siteId);
                    }
                    else if (countryId <= 0 && siteId <= 0 && salesChannelId > 0)
                    {
                        idxCode = ShippingMethodCollection.GetShippingMethodsBySalesChannelId(salesChannelId);
                    }

                    if (idxCode.IsNotNullOrEmpty())
                    {
                        // Indexing happens before the status filter below. Because of that, the
                        // index always holds the full list and the cached path can apply any
                        // status set itself. Moving this after the filter would cache a list
                        // trimmed to one caller's statuses.
                        await PlatformIndex.IndexItAsync(ret, idxCode);
                    }
                }

                // The status filter runs only on the copy returned to the caller, never on what
                // was indexed.
                if (statuses?.Length > 0)
                {
                    var skippedRet = (from item in ret
                        where (statuses?.Contains(item.Status) == true)
                        select item);

                    ret = new ShippingMethodCollection();
                    // The filtered sequence is materialised once so that Any and AddRange do not
                    // each re-run the query.
                    var methods = skippedRet as ShippingMethod[] ?? skippedRet.ToArray();
                    if (methods.Any())
                    {
                        ret.AddRange(methods);
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// get eligible shipping method based on input order address
        /// </summary>
        /// <param name="shippingPostcode">post code for the  shipping</param>
        /// <param name="accountId">accountId for the shipping Method</param>
        /// <param name="countryId">country for the shpping</param>
        /// <param name="siteId">site id associated to the shipping</param>
        /// <param name="salesChannelId">sales channel id association to the shipping</param>
        /// <returns>eligible shipping methods</returns>
        public static async Task<ShippingMethodCollection> GetEligibleShippingMethodsAsync(string shippingPostcode,
            long accountId, long countryId = 0, long siteId = 0, long salesChannelId = 0)
        {
            // A using declaration disposes the connection when the method returns, after every
            // query below has run.
            using var db = new DbCentre();

            // location_ids is filled only when a postcode is given and geocoding succeeds.
            // excludes and includes gather method ids across all four dimensions, and both lists
            // are applied together at the end.
            List<long> location_ids = new List<long>();
            List<long> excludes = new List<long>();
            List<long> includes = new List<long>();
            var sql = "";
            var ret = new ShippingMethodCollection();
            // With no postcode, geocoding and the address-location step are skipped. The other
            // three dimensions still filter the methods.
            if (shippingPostcode.IsNotNullOrEmpty())
            {
                var locations = new AddressLocationCollection();

                //get country details
                var oriAdd = shippingPostcode.Trim() ?? "";
                // The country name, when found, is appended to the geocoding text. For example,
                // postcode "1000" with a country named Belgium becomes "1000, Belgium".
                string countryName = "";
                if (countryId > 0)
                {
                    var country = await db.Countries.Query(" Id=@Id").Params(new { Id = countryId })
                        .FetchAsync<Country>();
                    if (country != null)
                    {
                        countryName = country.Name;
                    }
                }

                if (countryName.IsNotNullOrEmpty())
                {
                    oriAdd = oriAdd + ", " + countryName;
                }

                // The Google Maps key comes from OeCore. A null result leaves locations empty, and
                // the location dimension below then does nothing.
                GeoAddress geocoderObj =
                    await GeocodingUtils.GetGeoAddressAsync(OeCore.Instance.GoogleMapApiKey, oriAdd);

                if (geocoderObj != null)
                {
                    string country = geocoderObj.CountryFullName;
                    string state = geocoderObj.RegionStateFullName;
                    string county = geocoderObj.CountyProvinceFullName;
                    string town = geocoderObj.TownCityFullName;

                    // When the caller gave no country, the id is taken from an exact name match on
                    // the geocoded country. This lets the country dimension below still apply. If
                    // no country matches, countryId stays 0.
                    if (countryId == 0)
                    {
                        var country_query = await db.Countries.Query(" Name=@Name").Params(new { Name = country })
                            .FetchAsync<Country>();
                        if (country_query != null)
                        {
                            countryId = country_query.Id;
                        }
                    }

                    // Keeps the non-empty state, county and town names, strips single quotes from
                    // each, and joins them with ','. For example, state Texas, no county and town
                    // Austin give Texas','Austin, which the SQL below wraps as ('Texas','Austin').
                    var locationsStr = string.Join("','",
                        new string[] { state, county, town }.Where(p => p.IsNotNullOrEmpty()).Select(p => p.Replace("'", "")));
                    // Removes any stray quote or comma left at either end of the joined string.
                    locationsStr = locationsStr.Trim('\'').Trim(',');
                    // Only locations with Status 10 in the resolved country are matched. Quotes
                    // are removed from ShortName too, so stored names compare equal to the
                    // stripped geocoded names.
                    sql = "select * from AddressLocations where countryId=@countryId and Status=10  and REPLACE(ShortName,'''','') in ('" +
                          locationsStr + "')";
                    locations = await db.AddressLocations.FullQuery(sql).Params(new
                    {
                        countryId,
                        locationsStr
                    }).FetchAsync<AddressLocation, AddressLocationCollection>();
                }

                location_ids = locations.Select(p => p.Id).ToList();
            }

            //get all shipping methods
            sql = "select * from ShippingMethods where Status=10 and AccountId=@AccountId";
            ret = await db.ShippingMethods.FullQuery(sql).Params(new
            {
                accountId
            }).FetchAsync<ShippingMethod, ShippingMethodCollection>();

            // With no methods there is nothing to filter, and the following IN lists would be
            // empty.
            if (ret.TotalRecordsCount == 0) return ret;

            // Builds a comma-separated id list such as "4,9,12", which the link-table queries
            // below embed in their IN clauses.
            var shippingMethod_ids = string.Join(',', ret.Select(p => p.Id).ToArray());

            //filter out excluded shipping methods according to site, salesChannel, country and location.
            if (siteId > 0)
            {
                // The same rule is applied to sites, sales channels, countries and locations. A
                // method with an exclusion row for the requested value is excluded. A method with
                // an inclusion row for it is included. A method that only has inclusion rows for
                // other values is excluded too. A method with no rows in that table is left
                // untouched by that dimension.
                sql = "select * from ShippingMethods_Sites where ShippingMethodId in (" + shippingMethod_ids + ")";
                var sites = await db.ShippingMethodSites.FullQuery(sql)
                    .FetchAsync<ShippingMethodSite, ShippingMethodSiteCollection>();
                if (sites.TotalRecordsCount > 0)
                {
                    var exc_chs_ids = sites.Where(p => p.SiteId == siteId && p.IsExclusion)
                        .Select(p => p.ShippingMethodId).ToList();
                    var incl_chs_ids = sites.Where(p => p.SiteId == siteId && !p.IsExclusion)
                        .Select(p => p.ShippingMethodId).ToList();
                    // What is left after this are the non-exclusion rows of methods not included
                    // for this site. For example, method 4 with a single inclusion row for site 2,
                    // when site 3 is requested, keeps that row and so is excluded. Method 9 with
                    // rows for sites 2 and 3 loses both rows and is only included.
                    sites.RemoveAll(p => (p.IsExclusion || incl_chs_ids.Contains(p.ShippingMethodId)));
                    excludes.AddRange(exc_chs_ids);
                    // Distinct only removes repeats within this dimension. The same id may still
                    // appear in excludes from several dimensions, which the final Contains check
                    // tolerates.
                    excludes.AddRange(sites.Select(p => p.ShippingMethodId).Distinct().ToList());
                    includes.AddRange(incl_chs_ids);
                }
            }

            // Sales channels follow the site rule above: an exclusion for the channel excludes, an
            // inclusion includes, and having only inclusions for other channels excludes.
            if (salesChannelId > 0)
            {
                sql = "select * from ShippingMethods_SalesChannels where ShippingMethodId in (" +
                      shippingMethod_ids + ")";
                var saleschannels = await db.ShippingMethodSalesChannelAssociations.FullQuery(sql)
                    .FetchAsync<ShippingMethodSalesChannelAssociation, ShippingMethodSalesChannelAssociationCollection>();
                if (saleschannels.TotalRecordsCount > 0)
                {
                    var exc_chs_ids = saleschannels.Where(p => p.SalesChannelId == salesChannelId && p.IsExclusion)
                        .Select(p => p.ShippingMethodId).ToList();
                    var incl_chs_ids = saleschannels.Where(p => p.SalesChannelId == salesChannelId && !p.IsExclusion)
                        .Select(p => p.ShippingMethodId).ToList();
                    saleschannels.RemoveAll(p => (p.IsExclusion || incl_chs_ids.Contains(p.ShippingMethodId)));
                    excludes.AddRange(exc_chs_ids);
                    excludes.AddRange(saleschannels.Select(p => p.ShippingMethodId).Distinct().ToList());
                    includes.AddRange(incl_chs_ids);
                }
            }

            // Country rows use the same rule. The countryId here may have been resolved from the
            // geocoded country name above.
            if (countryId > 0)
            {
                sql = "select * from ShippingMethods_Countries where ShippingMethodId in (" +
                      shippingMethod_ids + ")";
                var countries = await db.ShippingMethodCountries.FullQuery(sql)
                    .FetchAsync<ShippingMethodCountry, ShippingMethodCountryCollection>();
                if (countries.TotalRecordsCount > 0)
                {
                    var exc_countries_ids = countries.Where(p => p.CountryId == countryId && p.IsExclusion)
                        .Select(p => p.ShippingMethodId).ToList();
                    var incl_countries_ids = countries.Where(p => p.CountryId == countryId && !p.IsExclusion)
                        .Select(p => p.ShippingMethodId).ToList();
                    countries.RemoveAll(p => (p.IsExclusion || incl_countries_ids.Contains(p.ShippingMethodId)));
                    excludes.AddRange(exc_countries_ids);
                    excludes.AddRange(countries.Select(p => p.ShippingMethodId).Distinct().ToList());
                    includes.AddRange(incl_countries_ids);
                }
            }

            // For locations, a match on any of the resolved ids (state, county or town) counts. A
            // method included for the town but excluded for the state lands in both lists, and the
            // exclusion wins at the final removal.
            if (location_ids.Count > 0)
            {
                sql = "select * from ShippingMethods_AddressLocations where ShippingMethodId in (" +
                      shippingMethod_ids + ")";
                var locations = await db.ShippingMethodLocationAssociations.FullQuery(sql)
                    .FetchAsync<ShippingMethodLocation, ShippingMethodLocationCollection>();
                if (locations.TotalRecordsCount > 0)
                {
                    var exc_locations_ids = locations
                        .Where(p => location_ids.Contains(p.AddressLocationId) && p.IsExclusion)
                        .Select(p => p.ShippingMethodId).ToList();
                    var incl_locations_ids = locations
                        .Where(p => location_ids.Contains(p.AddressLocationId) && !p.IsExclusion)
                        .Select(p => p.ShippingMethodId).ToList();
                    locations.RemoveAll(p => (p.IsExclusion || incl_locations_ids.Contains(p.ShippingMethodId)));
                    excludes.AddRange(exc_locations_ids);
                    excludes.AddRange(locations.Select(p => p.ShippingMethodId).Distinct().ToList());
                    includes.AddRange(incl_locations_ids);
                }
            }

            // Any exclusion from any dimension removes the method, even if another dimension
            // included it.
            ret.RemoveAll(p => excludes.Contains(p.Id));
            // Methods are ordered by their position in includes. Ids that were never included get
            // IndexOf -1 and so come first. Included ids follow in the order they were first
            // added: site, then channel, then country, then location. For example, includes [9,4]
            // put an unlisted method first, then 9, then 4.
            ret.Sort(delegate(ShippingMethod a, ShippingMethod b)
            {
                return includes.IndexOf(a.Id) - includes.IndexOf(b.Id);
            });
            return ret;
        }

        /// <summary>
        /// Creates a shipping method
        /// </summary>
        /// <param name="method">Shipping method object to be created</param>
        /// <returns>Created shipping method object</returns>
        public static async Task<ShippingMethod?> CreateShippingMethodAsync(ShippingMethod? method)
        {
            // Both a positive AccountId and a non-empty Name are required, otherwise null is
            // returned. Status is overwritten with Enabled on the caller's object, whatever value
            // it had.
            if (method?.AccountId > 0 && method.Name.IsNotNullOrEmpty())
            {
                method.Status = EntityStatus.Enabled;
                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        // ExecuteInsertAsync returns the new id. A non-positive id means the
                        // transaction is disposed without Commit, and the method falls through to
                        // return null.
                        var id = await db.ShippingMethods.Insert(method).ExecuteInsertAsync<long>();
                        if (id > 0)
                        {
                            // The commit comes before the reread, because GetShippingMethodAsync
                            // opens its own DbCentre. With skipCache true it reads the new row
                            // from the database and writes it into the index.
                            transaction.Commit();
                            var ret = await GetShippingMethodAsync(id, true);
                            // The job is queued after the commit, using the new id. QueueJob is
                            // not awaited here.
                            OeCore.Instance.QueueJob<ShippingMethod>(JobQueueType.Shipping, id);
                            return ret;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the shipping method by methodId specified
        /// </summary>
        /// <param name="methodId">id of the shipping method</param>
        /// <param name="skipCache">if true Will get information from the database instead of search index</param>
        /// <returns>shipping method object that matches id</returns>
        public static async Task<ShippingMethod> GetShippingMethodAsync(long methodId, bool skipCache = false)
        {
            ShippingMethod result = null;
            // A non-positive id returns null without any lookup.
            if (methodId <= 0)
            {
                return result;
            }

            if (!skipCache)
            {
                result = await PlatformIndex.GetFromIndexAsync<ShippingMethod>(methodId);
                // An index entry counts as a hit only when its Id equals methodId. Anything else,
                // null included, falls through to the database.
                if (result?.Id == methodId)
                {
                    return result;
                }
            }

            using (var db = new DbCentre())
            {
                result = await db.ShippingMethods.Query("Id = @Id")
                    .Params(new { Id = methodId })
                    .FetchAsync<ShippingMethod>();

                // Only a row that was actually found is indexed. A missing row returns null and
                // leaves the index as it was.
                if (result?.Id == methodId)
                {
                    await PlatformIndex.IndexItAsync(result);
                }

                return result;
            }
        }


        /// <summary>
        /// updates the shipping method information
        /// </summary>
        /// <param name="method">shipping method object to update</param>
        /// <returns>updated shipping method object</returns>
        public static async Task<ShippingMethod?> UpdateShippingMethodAsync(ShippingMethod? method)
        {
            // A positive Id, a positive AccountId and a non-empty Name are all required, otherwise
            // null is returned without touching the database.
            if (method?.Id > 0 && method.AccountId > 0 && method.Name.IsNotNullOrEmpty())
            {
                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        // The update matches on Id and returns the number of affected rows. Zero
                        // means no row matched: nothing is committed and null is returned.
                        var success = await db.ShippingMethods.Update(method, "Id=@Id")
                            .ExecuteAsync();
                        if (success > 0)
                        {
                            transaction.Commit();
                            // The reread happens after the commit with skipCache set, so the index
                            // entry is replaced by the stored row. It also picks up any columns
                            // set by the database.
                            var ret = await GetShippingMethodAsync(method.Id, true);
                            OeCore.Instance.QueueJob<ShippingMethod>(JobQueueType.Shipping, method.Id);
                            return ret;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Deletes the shipping method that matches the id from database and from indexes
        /// </summary>
        /// <param name="methodId">the shipping method id to be deleted</param>
        /// <returns>success or not as true or false</returns>
        public static async Task<bool> DeleteShippingMethodAsync(long methodId)
        {
            if (methodId <= 0)
            {
                return false;
            }

            using (var db = new DbCentre())
            {
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    // Inside the transaction the row is first set to Disabled. The dictionary maps
                    // the Status column to the @Status parameter. If the update does not return a
                    // row with this Id, the method returns false without committing.
                    if ((await db.ShippingMethods
                            .Update(new Dictionary<string, string> { { "Status", "Status" } }, "Id = @Id",
                                new { Id = methodId, Status = EntityStatus.Disabled })
                            .FetchAsync<ShippingMethod>())
                        ?.Id != methodId)
                    {
                        return false;
                    }

                    // The hard delete runs in the same transaction, so the disable step and the
                    // delete are committed together or not at all.
                    var success = await db.ShippingMethods
                        .Delete("Id = @Id")
                        .Params(new { Id = methodId })
                        .ExecuteAsync();
                    // If no row was deleted, the method returns false and the transaction is
                    // disposed without Commit, so the disable step is not committed either.
                    if (success <= 0)
                    {
                        return false;
                    }

                    transaction.Commit();
                    // The job is queued only after a successful commit, using the deleted id.
                    OeCore.Instance.QueueJob<ShippingMethod>(JobQueueType.Shipping, methodId);
                    return true;
                }
            }
        }

        /// <summary>
        /// Get all enabled(published) Shipping methods by siteId(Website) specified.
        /// Only the Shipping methods that are Assigned will be returned  
        /// </summary>
        public static async Task<ShippingMethodCollection> GetEnabledShippingMethodsBySiteAsync(long siteId,
            bool skipCache = false)
        {
            // A non-positive site id returns an empty collection, not null.
            var result = new ShippingMethodCollection();
            if (siteId > 0)
            {
                if (!skipCache)
                {
                    // The key wraps the site key with GetEnabledShippingMethodsIndexId, so it is
                    // separate from the plain site key that GetShippingMethodsAsync uses. Any
                    // non-null index result is returned as it is, including an empty one.
                    result = await PlatformIndex
                        .GetFromIndexAsync<ShippingMethod, ShippingMethodCollection>(ShippingMethodCollection
                            .GetEnabledShippingMethodsIndexId(ShippingMethodCollection.GetShippingMethodsBySiteIndexId(siteId)));
                    if (result != null)
                    {
                        return result;
                    }
                }

                using (var db = new DbCentre())
                {
                    // The query selects methods with Status 10 that have at least one
                    // ShippingMethods_Sites row for this site.
                    result = await db.ShippingMethods
                        .Query(
                            "status = 10 and Id in (SELECT shippingMethodId FROM ShippingMethods_Sites WHERE siteId=@siteId)")
                        .Params(new { siteId })
                        .FetchAsync<ShippingMethod, ShippingMethodCollection>();
                }

                if (result?.Count >= 0)
                {
                    // Indexing runs in the background and is not awaited, so the result is
                    // returned before the index write completes.
                    ThreadUtils.RunInBackgroundAndForget(
                        PlatformIndex.IndexItAsync(result,
                            ShippingMethodCollection.GetEnabledShippingMethodsIndexId(ShippingMethodCollection.GetShippingMethodsBySiteIndexId(siteId))));
                }
            }

            return result;
        }

        /// <summary>
        /// Get all the enabled (Published) Shipping methods by country and account id specified
        /// </summary>
        /// <param name="accountId">accountId of the parent account</param>
        /// <param name="countryId">countryId for the shipping methods</param>
        /// <param name="skipCache">Get from the database or get from the shipping method index id specified</param>
        /// <returns>shipping methods that are assigned by countryid specified</returns>
        public static async Task<ShippingMethodCollection> GetEnabledShippingMethodsByCountryAsync(long accountId,
            long countryId, bool skipCache = false)
        {
            var result = new ShippingMethodCollection();
            // Both a positive country id and a positive account id are required. Otherwise an
            // empty collection is returned.
            if (countryId > 0 && accountId > 0)
            {
                if (!skipCache)
                {
                    // Uses the enabled-wrapped account-and-country key, which is separate from the
                    // plain country key written by GetShippingMethodsAsync.
                    result = await PlatformIndex.GetFromIndexAsync<ShippingMethod, ShippingMethodCollection>(
                        ShippingMethodCollection.GetEnabledShippingMethodsIndexId(ShippingMethodCollection.GetShippingMethodsByCountryIndexId(accountId, countryId)));
                    if (result != null)
                    {
                        return result;
                    }
                }

                using (var db = new DbCentre())
                {
                    // Selects methods with Status 10 on this account that have any
                    // ShippingMethods_Countries row for the country.
                    result = await db.ShippingMethods
                        .Query(
                            "status = 10 and AccountId = @accountId and Id in (SELECT shippingMethodId FROM ShippingMethods_Countries WHERE countryId=@countryId)")
                        .Params(new { accountId, countryId })
                        .FetchAsync<ShippingMethod, ShippingMethodCollection>();
                }

                if (result?.Count >= 0)
                {
                    // The result is written back to the index in the background under the same key
                    // that was read above.
                    ThreadUtils.RunInBackgroundAndForget(
                        PlatformIndex.IndexItAsync(result,
                            ShippingMethodCollection.GetEnabledShippingMethodsIndexId(ShippingMethodCollection.GetShippingMethodsByCountryIndexId(accountId, countryId))));
                }
            }

            return result;
        }

        /// <summary>
        /// Get all the enabled (Published) Shipping methods by country address locations and account id specified
        /// </summary>
        /// <param name="accountId">accountId of the parent account</param>
        /// <param name="addressLocationId">link id for address locations</param>
        /// <param name="skipCache">Get from the database or get from the shipping method index id specified</param>
        /// <returns>shipping methods that are assigned by address location id specified</returns>
        public static async Task<ShippingMethodCollection> GetEnabledShippingMethodsByAddressLocationAsync(
            long accountId,
            long addressLocationId, bool skipCache = false)
        {
            var result = new ShippingMethodCollection();
            // Only addressLocationId is checked here. accountId is used without a check in both
            // the index key and the query.
            if (addressLocationId > 0)
            {
                if (!skipCache)
                {
                    // This key comes straight from GetShippingMethodsByAddressLocationIndexId,
                    // with no enabled wrapper, unlike the site, country and channel readers.
                    result = await PlatformIndex.GetFromIndexAsync<ShippingMethod, ShippingMethodCollection>(
                        ShippingMethodCollection.GetShippingMethodsByAddressLocationIndexId(accountId, addressLocationId));
                    if (result != null)
                    {
                        return result;
                    }
                }

                using (var db = new DbCentre())
                {
                    // Selects methods with Status 10 on the account that have any
                    // ShippingMethods_AddressLocations row for this location.
                    result = await db.ShippingMethods
                        .Query(
                            "status = 10 and AccountId = @accountId and Id in (SELECT shippingMethodId FROM ShippingMethods_AddressLocations WHERE addressLocationId=@addressLocationId)")
                        .Params(new { accountId, addressLocationId })
                        .FetchAsync<ShippingMethod, ShippingMethodCollection>();
                }

                if (result?.Count >= 0)
                {
                    ThreadUtils.RunInBackgroundAndForget(PlatformIndex.IndexItAsync(result,
                        ShippingMethodCollection.GetShippingMethodsByAddressLocationIndexId(accountId, addressLocationId)));
                }
            }

            return result;
        }

        /// <summary>
        /// Get all the enabled (Published) Shipping methods by SalesChannelId specified
        /// </summary>
        /// <param name="salesChannelId">sales channel id</param>
        /// <param name="skipCache">Get from the database or get from the index</param>
        public static async Task<ShippingMethodCollection> GetEnabledShippingMethodsBySalesChannelAsync(
            long salesChannelId, bool skipCache = false)
        {
            var result = new ShippingMethodCollection();

            if (salesChannelId > 0)
            {
                if (!skipCache)
                {
                    // Uses the enabled-wrapped sales-channel key, which
                    // AssociateShippingMethodsToSalesChannelAsync refreshes by calling back into
                    // this method with skipCache set.
                    result = await PlatformIndex.GetFromIndexAsync<ShippingMethod, ShippingMethodCollection>(
                        ShippingMethodCollection.GetEnabledShippingMethodsIndexId(ShippingMethodCollection.GetShippingMethodsBySalesChannelId(salesChannelId)));
                    if (result != null)
                    {
                        return result;
                    }
                }

                using (var db = new DbCentre())
                {
                    // Selects methods with Status 10 that have any ShippingMethods_SalesChannels
                    // row for the channel.
                    result = await db.ShippingMethods
                        .Query(
                            "status = 10 and Id in (SELECT shippingMethodId FROM ShippingMethods_SalesChannels WHERE salesChannelId=@salesChannelId)")
                        .Params(new { salesChannelId })
                        .FetchAsync<ShippingMethod, ShippingMethodCollection>();
                }

                if (result?.Count >= 0)
                {
                    // The indexing task is started but not awaited or wrapped, so the method
                    // returns without waiting for it.
                    PlatformIndex.IndexItAsync(result,
                        ShippingMethodCollection.GetEnabledShippingMethodsIndexId(ShippingMethodCollection.GetShippingMethodsBySalesChannelId(salesChannelId)));
                }
            }

            return result;
        }


        /// <summary>
        /// Associate a list of shipping methods to a website
        /// </summary>
        /// <param name="siteId">The website id to link to</param>
        /// <param name="shippingMethodIds">The list of shipping methods id</param>
        /// <param name="isExclusion">Exclude these shipping methods when rendering the website</param>
        /// <returns>List of shipping methods</returns>
        public static async Task<ShippingMethodCollection> AssociateShippingMethodsToSiteAsync(long siteId,
            long[] shippingMethodIds, bool isExclusion = false)
        {
            // A null id array fails this check because the null-conditional Length is null. An
            // empty array passes, and then every existing link for the site is deleted.
            if (siteId > 0 && shippingMethodIds?.Length >= 0)
            {
                ShippingMethodSiteAssociationCollection enabledShippingMethods;
                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        // The current links for the site are read inside the transaction. They
                        // form the fixed baseline that the three id lists below are computed
                        // against.
                        enabledShippingMethods = await db
                                .ShippingMethodSiteAssociations
                                .Query("siteId = @siteId")
                                .Params(new { siteId })
                                .FetchAsync<ShippingMethodSiteAssociation, ShippingMethodSiteAssociationCollection>() ??
                            new ShippingMethodSiteAssociationCollection();

                        // There are three lists. Requested ids with no link are inserted. Linked
                        // ids not requested are deleted. Requested ids whose link has a different
                        // IsExclusion are updated. For example, links {1 include, 2 include} and a
                        // request [2,3] with isExclusion true insert 3 as an exclusion, delete 1
                        // and switch 2 to an exclusion.
                        var shippingMethodIdsToInsert = shippingMethodIds
                            ?.Where(item => enabledShippingMethods.Count(c => c.ShippingMethodId == item) <= 0)
                            .Select(item => item);
                        var shippingMethodIdsToDelete = enabledShippingMethods
                            .Where(item => shippingMethodIds?.Count(c => c == item.ShippingMethodId) <= 0)
                            .Select(item => item.ShippingMethodId);
                        var shippingMethodIdsToUpdate = enabledShippingMethods.Where(item =>
                            shippingMethodIds?.Count(c => c == item.ShippingMethodId) > 0 &&
                            item.IsExclusion != isExclusion).Select(item => item.ShippingMethodId);

                        var success = true;
                        if (shippingMethodIdsToInsert != null && shippingMethodIdsToInsert.Count() > 0)
                        {
                            foreach (var shippingMethodId in shippingMethodIdsToInsert)
                            {
                                // Once any step fails, success stays false. Every later step is
                                // then skipped, nothing is committed, and an empty collection is
                                // returned.
                                if (success)
                                {
                                    success = await db.ShippingMethodSiteAssociations
                                        .Insert(new ShippingMethodSiteAssociation()
                                        {
                                            ShippingMethodId = shippingMethodId,
                                            SiteId = siteId,
                                            IsExclusion = isExclusion
                                        })
                                        .ExecuteAsync() > 0;
                                }
                            }
                        }

                        if (shippingMethodIdsToDelete?.Count() > 0)
                        {
                            // The ids are joined into the IN list, for example "1,5". The site
                            // condition is still bound as a parameter.
                            var ids = string.Join(",", shippingMethodIdsToDelete);
                            if (success)
                            {
                                success = await db.ShippingMethodSiteAssociations
                                    .FullQuery("delete from shippingMethods_Sites where shippingMethodId in (" + ids +
                                               ") and siteId = @siteId")
                                    .Params(new { siteId })
                                    .ExecuteAsync() > 0;
                            }
                        }

                        if (shippingMethodIdsToUpdate?.Count() > 0)
                        {
                            var ids = string.Join(",", shippingMethodIdsToUpdate);
                            if (success)
                            {
                                success = await db.ShippingMethodSiteAssociations
                                    .FullQuery(
                                        "update shippingMethods_Sites set isExclusion=@isExclusion where shippingMethodId in (" +
                                        ids +
                                        ") and siteId = @siteId")
                                    .Params(new { isExclusion, siteId })
                                    .ExecuteAsync() > 0;
                            }
                        }

                        if (success)
                        {
                            transaction.Commit();
                            // The site key is cleared only after the commit. The enabled list is
                            // then reloaded from the database, which also writes it to the enabled
                            // site key.
                            await PlatformIndex.IndexDeleteAsync<ShippingMethod, ShippingMethodCollection>(new ShippingMethodCollection(),
                                ShippingMethodCollection.GetShippingMethodsBySiteIndexId(siteId));
                            return await GetEnabledShippingMethodsBySiteAsync(siteId, true);
                        }
                    }
                }
            }

            return new ShippingMethodCollection();
        }

        /// <summary>
        /// Associate a list of shipping methods to a country
        /// </summary>
        /// <param name="accountId">accountId</param>
        /// <param name="countryId">countryId</param>
        /// <param name="shippingMethodIds">The list of shipping methods id</param>
        /// <param name="isExclusion">Exclude these shipping methods from the country</param>
        /// <returns>Shipping methods</returns>
        public static async Task<ShippingMethodCollection> AssociateShippingMethodsToCountryAsync(long accountId,
            long countryId, long[] shippingMethodIds, bool isExclusion = false)
        {
            // As with sites, a null array is rejected and an empty array removes every link
            // between this country and the account's methods.
            if (countryId > 0 && shippingMethodIds?.Length >= 0)
            {
                ShippingMethodCountryAssociationCollection enabledShippingMethods;
                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        // Only links for methods belonging to the account are read. Links that
                        // other accounts' methods have to the same country are never deleted or
                        // updated here.
                        enabledShippingMethods = await db
                                .ShippingMethodCountryAssociations
                                .Query("countryId = @countryId and shippingMethodId in (select Id from ShippingMethods where AccountId = @accountId)")
                                .Params(new { countryId, accountId })
                                .FetchAsync<ShippingMethodCountryAssociation, ShippingMethodCountryAssociationCollection>() ??
                            new ShippingMethodCountryAssociationCollection();

                        var shippingMethodIdsToInsert = shippingMethodIds
                            ?.Where(item => enabledShippingMethods.Count(c => c.ShippingMethodId == item) <= 0)
                            .Select(item => item);
                        var shippingMethodIdsToDelete = enabledShippingMethods
                            .Where(item => shippingMethodIds?.Count(c => c == item.ShippingMethodId) <= 0)
                            .Select(item => item.ShippingMethodId);
                        var shippingMethodIdsToUpdate = enabledShippingMethods.Where(item =>
                            shippingMethodIds?.Count(c => c == item.ShippingMethodId) > 0 &&
                            item.IsExclusion != isExclusion).Select(item => item.ShippingMethodId);

                        var success = true;
                        if (shippingMethodIdsToInsert != null && shippingMethodIdsToInsert.Count() > 0)
                        {
                            foreach (var shippingMethodId in shippingMethodIdsToInsert)
                            {
                                if (success)
                                {
                                    success = await db.ShippingMethodCountryAssociations
                                        .Insert(new ShippingMethodCountryAssociation()
                                        {
                                            ShippingMethodId = shippingMethodId,
                                            CountryId = countryId,
                                            IsExclusion = isExclusion
                                        })
                                        .ExecuteAsync() > 0;
                                }
                            }
                        }

                        if (shippingMethodIdsToDelete?.Count() > 0)
                        {
                            // Deletes are scoped to this country and to the listed ids. The listed
                            // ids come only from the account's own links.
                            var ids = string.Join(",", shippingMethodIdsToDelete);
                            if (success)
                            {
                                success = await db.ShippingMethodCountryAssociations
                                    .FullQuery("delete from shippingMethods_Countries where shippingMethodId in (" +
                                               ids +
                                               ") and countryId = @countryId")
                                    .Params(new { countryId })
                                    .ExecuteAsync() > 0;
                            }
                        }

                        if (shippingMethodIdsToUpdate?.Count() > 0)
                        {
                            var ids = string.Join(",", shippingMethodIdsToUpdate);
                            if (success)
                            {
                                success = await db.ShippingMethodCountryAssociations
                                    .FullQuery(
                                        "update shippingMethods_Countries set isExclusion=@isExclusion where shippingMethodId in (" +
                                        ids +
                                        ") and countryId = @countryId")
                                    .Params(new { isExclusion, countryId })
                                    .ExecuteAsync() > 0;
                            }
                        }

                        if (success)
                        {
                            transaction.Commit();
                            // The result of this call is discarded. It is made with skipCache set
                            // so that it rewrites the account-and-country index entry used by
                            // GetShippingMethodsAsync.
                            await GetShippingMethodsAsync(accountId, countryId: countryId, skipCache: true);
                            // Reloads the enabled list for the country from the database, which
                            // also refreshes the enabled country key.
                            return await GetEnabledShippingMethodsByCountryAsync(accountId, countryId, true);
                        }
                    }
                }
            }

            return new ShippingMethodCollection();
        }

        /// <summary>
        /// Associate a list of shipping methods to a country address locations
        /// </summary>
        /// <param name="accountId">accountId</param>
        /// <param name="addressLocationId">country address location id</param>
        /// <param name="shippingMethodIds">The list of shipping methods id</param>
        /// <param name="isExclusion">Exclude these shipping methods from the country address location</param>
        /// <returns>Shipping methods</returns>
        public static async Task<ShippingMethodCollection> AssociateShippingMethodsToAddressLocationAsync(
            long accountId,
            long addressLocationId, long[] shippingMethodIds, bool isExclusion = false)
        {
            // A null array is rejected. An empty array removes every link between this location
            // and the account's methods.
            if (addressLocationId > 0 && shippingMethodIds?.Length >= 0)
            {
                ShippingMethodCountryAssociationCollection enabledShippingMethods;
                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        // Only links for methods belonging to the account are read, which keeps
                        // the insert, delete and update lists within that account.
                        enabledShippingMethods = await db
                                .ShippingMethodLocationAssociations
                                .Query("addressLocationId = @addressLocationId and shippingMethodId in (select Id from ShippingMethods where AccountId = @accountId)")
                                .Params(new { addressLocationId, accountId })
                                .FetchAsync<ShippingMethodCountryAssociation, ShippingMethodCountryAssociationCollection>() ??
                            new ShippingMethodCountryAssociationCollection();

                        var shippingMethodIdsToInsert = shippingMethodIds
                            ?.Where(item => enabledShippingMethods.Count(c => c.ShippingMethodId == item) <= 0)
                            .Select(item => item);
                        var shippingMethodIdsToDelete = enabledShippingMethods
                            .Where(item => shippingMethodIds?.Count(c => c == item.ShippingMethodId) <= 0)
                            .Select(item => item.ShippingMethodId);
                        var shippingMethodIdsToUpdate = enabledShippingMethods.Where(item =>
                            shippingMethodIds?.Count(c => c == item.ShippingMethodId) > 0 &&
                            item.IsExclusion != isExclusion).Select(item => item.ShippingMethodId);

                        var success = true;
                        if (shippingMethodIdsToInsert != null && shippingMethodIdsToInsert.Count() > 0)
                        {
                            foreach (var shippingMethodId in shippingMethodIdsToInsert)
                            {
                                if (success)
                                {
                                    success = await db.ShippingMethodLocationAssociations
                                        .Insert(new ShippingMethodLocationAssociation()
                                        {
                                            ShippingMethodId = shippingMethodId,
                                            AddressLocationId = addressLocationId,
                                            IsExclusion = isExclusion
                                        })
                                        .ExecuteAsync() > 0;
                                }
                            }
                        }

                        if (shippingMethodIdsToDelete?.Count() > 0)
                        {
                            var ids = string.Join(",", shippingMethodIdsToDelete);
                            if (success)
                            {
                                // Deletes are scoped to this address location and to the listed
                                // method ids.
                                success = await db.ShippingMethodLocationAssociations
                                    .FullQuery(
                                        "delete from shippingMethods_AddressLocations where shippingMethodId in (" +
                                        ids +
                                        ") and addressLocationId = @addressLocationId")
                                    .Params(new { addressLocationId })
                                    .ExecuteAsync() > 0;
                            }
                        }

                        if (shippingMethodIdsToUpdate?.Count() > 0)
                        {
                            var ids = string.Join(",", shippingMethodIdsToUpdate);
                            if (success)
                            {
                                success = await db.ShippingMethodLocationAssociations
                                    .FullQuery(
                                        "update shippingMethods_AddressLocations set isExclusion=@isExclusion where shippingMethodId in (" +
                                        ids +
                                        ") and addressLocationId = @addressLocationId")
                                    .Params(new { isExclusion, addressLocationId })
                                    .ExecuteAsync() > 0;
                            }
                        }

                        if (success)
                        {
                            transaction.Commit();
                            // No index entry is cleared here. The reload with skipCache set
                            // rewrites the location key with fresh data.
                            return await GetEnabledShippingMethodsByAddressLocationAsync(accountId, addressLocationId,
                                true);
                        }
                    }
                }
            }

            return new ShippingMethodCollection();
        }

        /// <summary>
        /// Associate a list of shipping methods to a SalesChannel
        /// </summary>
        /// <param name="salesChannelId">The salesChannel Id to link to</param>
        /// <param name="shippingMethodIds">The list of shipping methods id</param>
        /// <param name="isExclusion">Exclude these shipping methods when rendering the website</param>
        /// <returns>List of shipping methods</returns>
        public static async Task<ShippingMethodCollection> AssociateShippingMethodsToSalesChannelAsync(
            long salesChannelId,
            long[] shippingMethodIds, bool isExclusion = false)
        {
            // A null array is rejected. An empty array removes every link for this sales channel.
            if (salesChannelId > 0 && shippingMethodIds?.Length >= 0)
            {
                ShippingMethodSalesChannelAssociationCollection
                    enabledShippingMethods;
                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        // Unlike the country and location variants, the existing links are read
                        // for the channel without any account filter.
                        enabledShippingMethods = await db
                                .ShippingMethodSalesChannelAssociations
                                .Query("salesChannelId = @salesChannelId")
                                .Params(new { salesChannelId })
                                .FetchAsync<ShippingMethodSalesChannelAssociation,
                                    ShippingMethodSalesChannelAssociationCollection>() ??
                            new ShippingMethodSalesChannelAssociationCollection();

                        var shippingMethodIdsToInsert = shippingMethodIds
                            ?.Where(item => enabledShippingMethods.Count(c => c.ShippingMethodId == item) <= 0)
                            .Select(item => item);
                        var shippingMethodIdsToDelete = enabledShippingMethods
                            .Where(item => shippingMethodIds?.Count(c => c == item.ShippingMethodId) <= 0)
                            .Select(item => item.ShippingMethodId);
                        var shippingMethodIdsToUpdate = enabledShippingMethods.Where(item =>
                            shippingMethodIds?.Count(c => c == item.ShippingMethodId) > 0 &&
                            item.IsExclusion != isExclusion).Select(item => item.ShippingMethodId);

                        var success = true;
                        if (shippingMethodIdsToInsert != null && shippingMethodIdsToInsert.Count() > 0)
                        {
                            foreach (var shippingMethodId in shippingMethodIdsToInsert)
                            {
                                if (success)
                                {
                                    success = await db.ShippingMethodSalesChannelAssociations
                                        .Insert(new ShippingMethodSalesChannelAssociation()
                                        {
                                            ShippingMethodId = shippingMethodId,
                                            SalesChannelId = salesChannelId,
                                            IsExclusion = isExclusion
                                        })
                                        .ExecuteAsync() > 0;
                                }
                            }
                        }

                        if (shippingMethodIdsToDelete?.Count() > 0)
                        {
                            var ids = string.Join(",", shippingMethodIdsToDelete);
                            if (success)
                            {
                                // Deletes are scoped to this sales channel and to the listed
                                // method ids.
                                success = await db.ShippingMethodSalesChannelAssociations
                                    .FullQuery(
                                        "delete from shippingMethods_salesChannels where shippingMethodId in (" +
                                        ids +
                                        ") and salesChannelId = @salesChannelId")
                                    .Params(new { salesChannelId })
                                    .ExecuteAsync() > 0;
                            }
                        }

                        if (shippingMethodIdsToUpdate?.Count() > 0)
                        {
                            var ids = string.Join(",", shippingMethodIdsToUpdate);
                            if (success)
                            {
                                success = await db.ShippingMethodSalesChannelAssociations
                                    .FullQuery(
                                        "update shippingMethods_salesChannels set isExclusion=@isExclusion where shippingMethodId in (" +
                                        ids +
                                        ") and salesChannelId = @salesChannelId")
                                    .Params(new { isExclusion, salesChannelId })
                                    .ExecuteAsync() > 0;
                            }
                        }

                        if (success)
                        {
                            transaction.Commit();
                            // After the commit, the plain sales-channel key is cleared. The
                            // enabled list is then reloaded from the database and written to the
                            // enabled channel key.
                            await PlatformIndex.IndexDeleteAsync<ShippingMethod, ShippingMethodCollection>(new ShippingMethodCollection(),
                                ShippingMethodCollection.GetShippingMethodsBySalesChannelId(salesChannelId));
                            return await GetEnabledShippingMethodsBySalesChannelAsync(salesChannelId, true);
                        }
                    }
                }
            }

            return new ShippingMethodCollection();
        }

        #endregion
    }
}
