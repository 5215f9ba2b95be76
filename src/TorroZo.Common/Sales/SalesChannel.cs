/*
 * Defines an account's sales channel and the defaults it applies. These are currency, country,
 * customer, customer group, price group, payment solution, shipping method, inventory location and
 * stock operation type. A promoter channel also sets how price groups are mapped, the name of the
 * mapped price group and whether existing prices are migrated. The search filter and two enums
 * come with it.
 */
using TorroZo.Common.Inventory;

namespace TorroZo.Common.Sales;

public class SalesChannel : BaseEntity
{
    public long AccountId { get; set; }

    public string Name { get; set; }

    public SalesChannelType ChannelType { get; set; }

    public long ChannelCategoryId { get; set; }

    public long AssociatedSiteId { get; set; }

    public long DefaultCurrencyId { get; set; }

    public long DefaultCountryId { get; set; }

    public long DefaultCustomerId { get; set; }

    public long DefaultCustomerGroupId { get; set; }

    public long DefaultPriceGroupId { get; set; }

    public long DefaultPaymentSolutionId { get; set; }

    public long DefaultShippingMethodId { get; set; }

    public long DefaultInventoryLocationId { get; set; }

    public StockOperationType StockOperationType { get; set; }

    public bool IsPromoterChannel { get; set; }

    public PromoterPriceGroupMappingMethod PromoterPriceGroupMappingMethod { get; set; }

    public string PromoterMappingPriceGroupName { get; set; }

    public bool MigrateExistPrice { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public class SalesChannelCollection : BaseEntityCollection<SalesChannel>
{
}

public class SalesChannelSearchFilter
{
    public long AccountId { get; set; }

    public long ChannelCategoryId { get; set; }

    /// <summary>
    /// An array, so one search can match several channel types; Status is nullable so it can be
    /// left out.
    /// </summary>
    public SalesChannelType[] ChannelTypes { get; set; }

    public string NameKeywords { get; set; }

    public EntityStatus? Status { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}

public enum SalesChannelType
{
    InStore = 1
}

public enum PromoterPriceGroupMappingMethod
{
    CreateNew = 1
}
