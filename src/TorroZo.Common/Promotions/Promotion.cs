/*
 * Defines an account's promotion with an optional date window, an optional code requirement and
 * optional links to a site, sales channel, country, payment solution and shipping method. Each
 * link is stored with a name next to it. The filter finds promotions by those links, by associated
 * product, variant or customer group, by dates and keywords, or by a ready-made ConditionComplex,
 * one page at a time.
 */
namespace TorroZo.Common.Promotions;

public class Promotion : BaseEntity
{
    public long AccountId { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// A plain int, not an enum; PromotionFilter.PromotionType is matched against these same int
    /// values.
    /// </summary>
    public int PromotionType { get; set; }

    public DateTime? StartFromUtc { get; set; }

    public DateTime? EndOnUtc { get; set; }

    public bool RequirePromotionCode { get; set; }

    // An empty link applies the promotion to every site, channel, country, payment solution and shipping method.
    public long? SiteId { get; set; }

    public long? SalesChannelId { get; set; }

    public long? CountryId { get; set; }

    public long? PaymentSolutionId { get; set; }

    public long? ShippingMethodId { get; set; }

    public string SiteName { get; set; }

    public string SalesChannelName { get; set; }

    public string CountryName { get; set; }

    public string PaymentSolutionName { get; set; }

    public string ShippingMethodName { get; set; }
}

public class PromotionCollection : BaseEntityCollection<Promotion>
{
}

public class PromotionFilter
{
    public long AccountId { get; set; }

    public bool ActiveOnly { get; set; }

    public long SiteId { get; set; }

    public long SalesChannelId { get; set; }

    /// <summary>
    /// Nullable so the filter can match any type, while Promotion.PromotionType itself is a
    /// non-null int.
    /// </summary>
    public int? PromotionType { get; set; }

    public long AssociatedProductId { get; set; }

    public long AssociatedProductVariantId { get; set; }

    public long AssociatedCustomerGroupId { get; set; }

    public DateTime? StartFromUtc { get; set; }

    public DateTime? EndOnUtc { get; set; }

    public long AssociatedCountryId { get; set; }

    public long AssociatedPaymentSolutionId { get; set; }

    public long AssociatedShippingMethodId { get; set; }

    public string NameKeywords { get; set; }

    public ConditionComplex CondComplex { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}

// A ready-made condition on the promotions' status and dates; the default adds none.
public enum ConditionComplex
{
    CurrentlyActive = 1,
    CurrentlyExpired = 2,
    RequiresPromotionCode = 3
}
