// Stand-in for the maker's Google geocoding helper (TorroZo.Restme.GoogleUtils), which asked the Google Maps
// geocoding service: no network here, it reads the parts of the address text it is given.
using TorroZo.Restme.GoogleUtils.Models;

namespace TorroZo.Restme.GoogleUtils
{
    public static class GeocodingUtils
    {
        // The comma-separated parts of the address, read from the end: the last is the country, the one before
        // it the region or state, then the county or province, then the town or city. Parts holding a digit
        // (postcodes, street numbers) name none of these and are passed over. No text, no address.
        public static Task<GeoAddress> GetGeoAddressAsync(string apiKey, string address)
        {
            var parts = (address ?? "").Split(',')
                .Select(part => part.Trim())
                .Where(part => part.Length > 0 && !part.Any(char.IsDigit))
                .Reverse()
                .ToArray();
            if (parts.Length == 0) return Task.FromResult<GeoAddress>(null);

            return Task.FromResult(new GeoAddress
            {
                CountryFullName = parts[0],
                RegionStateFullName = parts.ElementAtOrDefault(1),
                CountyProvinceFullName = parts.ElementAtOrDefault(2),
                TownCityFullName = parts.ElementAtOrDefault(3)
            });
        }
    }
}

namespace TorroZo.Restme.GoogleUtils.Models
{
    public class GeoAddress
    {
        public string CountryFullName { get; set; }

        public string RegionStateFullName { get; set; }

        public string CountyProvinceFullName { get; set; }

        public string TownCityFullName { get; set; }
    }
}
