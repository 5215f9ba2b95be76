/*
 * Describes a site of an account by name and creation time, together with the ids of its defaults:
 * language, domain name, sales channel, currency, country, payment solution, shipping method,
 * customer group, price group and inventory location.
 */
namespace TorroZo.Common.Sites;

public class OSite : BaseEntity
{
    public long AccountId { get; set; }

    public string Name { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public long DefaultLanguageId { get; set; }

    public long DefaultDomainNameId { get; set; }

    /// <summary>
    /// Each id below is a plain long, so one left unset reads 0.
    /// </summary>
    public long SalesChannelId { get; set; }

    public long DefaultCurrencyId { get; set; }

    public long DefaultCountryId { get; set; }

    public long DefaultPaymentSolutionId { get; set; }

    public long DefaultShippingMethodId { get; set; }

    public long DefaultCustomerGroupId { get; set; }

    public long DefaultPriceGroupId { get; set; }

    public long DefaultInventoryLocationId { get; set; }
}

public class OSiteCollection : BaseEntityCollection<OSite>
{
}
