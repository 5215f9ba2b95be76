/*
 * Defines an account's shipping method with its sort order and rate calculation type. The
 * collection builds index id strings for looking up methods by account, country, site, sales
 * channel or address location.
 */
namespace TorroZo.Common.Shipping;

public class ShippingMethod : BaseEntity
{
    public long AccountId { get; set; }

    public string Name { get; set; }

    public int SortOrder { get; set; }

    public ShippingRateCalculationType RateCalculationType { get; set; }
}

public class ShippingMethodCollection : BaseEntityCollection<ShippingMethod>
{
    public static string GetShippingMethodsByAccountIndex(long accountId) => $"account_{accountId}";

    public static string GetShippingMethodsByCountryIndexId(long accountId, long countryId) =>
        $"account_{accountId}_country_{countryId}";

    public static string GetShippingMethodsBySiteIndexId(long siteId) => $"site_{siteId}";

    public static string GetShippingMethodsBySalesChannelId(long salesChannelId) => $"salesChannel_{salesChannelId}";

    public static string GetShippingMethodsByAddressLocationIndexId(long accountId, long addressLocationId) =>
        $"account_{accountId}_location_{addressLocationId}";

    /// <summary>
    /// Prefixes another index id, so "site_7" becomes "enabled_site_7".
    /// </summary>
    public static string GetEnabledShippingMethodsIndexId(string indexId) => $"enabled_{indexId}";
}
