/*
 * Defines a shipping method's rate within a rate group, with minimum and maximum totals per order
 * and a tax rate. It also carries criteria that limit or exclude sites, countries and address
 * locations. The collection builds an index id per account, and the enum lists the ways a method
 * calculates cost.
 */
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Common.Shipping;

public class ShippingRate : BaseEntity
{
    public long AccountId { get; set; }

    public long ShippingMethodId { get; set; }

    public long RateGroupId { get; set; }

    public decimal Rate { get; set; }

    public decimal MinRateTotalPerOrder { get; set; }

    public decimal MaxRateTotalPerOrder { get; set; }

    public decimal TaxRate { get; set; }

    /// <summary>
    /// The dbType argument stores the whole ShippingRateCriteria, with its six id lists, in a
    /// single json column.
    /// </summary>
    [RestmeDbColumn(dbType: "json")]
    public ShippingRateCriteria ShippingRateCriteria { get; set; }
}

public class ShippingRateCollection : BaseEntityCollection<ShippingRate>
{
    /// <summary>
    /// Same "account_{id}" form as the index ids of ShippingMethodCollection and
    /// PromotionCriterionCollection.
    /// </summary>
    public static string GetShippingRateByAccountIndexId(long accountId) => $"account_{accountId}";
}

// The sites, countries and address locations that a rate is limited to or excluded from.
public class ShippingRateCriteria
{
    public List<long> LimitedToSiteIds { get; set; }

    public List<long> ExcludeSiteIds { get; set; }

    public List<long> LimitedToCountryIds { get; set; }

    public List<long> ExcludeCountryIds { get; set; }

    public List<long> LimitedToAddressLocationIds { get; set; }

    public List<long> ExcludeAddressLocationIds { get; set; }
}

// How a shipping method prices an order from its rates.
public enum ShippingRateCalculationType
{
    NotYetDefined = 0,
    NoShippingCost = 1,
    FixedRatePerOrder = 2,
    FixedRatePerOrder_PerSize = 3,
    RatePerItem = 4,
    RateTotalPriceOfItems = 5,
    WeightBased = 6
}
