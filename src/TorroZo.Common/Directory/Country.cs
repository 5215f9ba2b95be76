/*
 * A country, and builders of cache index ids for the country lists enabled system wide, per
 * account, sales channel, shipping method or site.
 */
namespace TorroZo.Common.Directory;

public class Country : BaseEntity
{
    public string Name { get; set; }
}

public class CountryCollection : BaseEntityCollection<Country>
{
    public static string GetSystemEnabledCountries() => "system";

    /// <summary>
    /// Each scope has its own prefix, so account 7 ("account_7") never shares an id with site 7
    /// ("site_7").
    /// </summary>
    public static string GetEnabledCountriesByAccountSearchIndexId(long accountId) => $"account_{accountId}";

    public static string GetEnabledCountriesBySalesChannelIndexId(long salesChannelId) =>
        $"saleschannel_{salesChannelId}";

    public static string GetEnabledCountriesByShippingMethodIndexId(long shippingMethodId) =>
        $"shippingmethod_{shippingMethodId}";

    public static string GetEnabledCountriesBySiteIndexId(long siteId) => $"site_{siteId}";
}
