namespace TorroZo.Common.Addresses;

// An address as Google's geocoding resolves it.
public class GoogleGeoAddress
{
    public string CountryName { get; set; }

    public string CountryFullName { get; set; }

    public string CountyProvinceName { get; set; }

    public string TownCityName { get; set; }

    public string TownCityFullName { get; set; }

    public List<GoogleGeoAddressComponent> AddressComponents { get; set; }
}

public class GoogleGeoAddressComponent
{
    // Google's types of the component, e.g. "administrative_area_level_1".
    public List<string> Types { get; set; }
}
