/*
 * Defines a sales order with a snapshot of the customer, its addresses, its shipping method, its
 * items and its money totals. CurrencyRateToBaseCurrency relates the order's currency to the base
 * currency. The paged query finds orders by customer, keywords, order status, entity status and
 * date range, and can skip the cache.
 */
using TorroZo.Common.Addresses;
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Common.Sales;

public class SalesOrder : BaseEntity
{
    public long AccountId { get; set; }

    public long CurrencyId { get; set; }

    public decimal CurrencyRateToBaseCurrency { get; set; }

    public long CustomerId { get; set; }

    public string CustomerName { get; set; }

    public string CustomerEmail { get; set; }

    public string CustomerVatNumber { get; set; }

    public long CustomerContactId { get; set; }

    public long AssociatedSiteId { get; set; }

    public long SalesChannelId { get; set; }

    public OrderStatus OrderStatus { get; set; }

    public long BillingAddressId { get; set; }

    public Address BillingAddress { get; set; }

    public long ShippingAddressId { get; set; }

    public Address ShippingAddress { get; set; }

    /// <summary>
    /// The shipping postcode and country are kept as text beside ShippingAddressId and
    /// ShippingAddress.
    /// </summary>
    public string ShippingAddressPostcode { get; set; }

    public string ShippingAddressCountry { get; set; }

    public long ShippingMethodId { get; set; }

    public string ShippingMethodName { get; set; }

    public SalesOrderItemCollection OrderItems { get; set; }

    /// <summary>
    /// Each amount is stored as two parts, excluding tax and tax. The items, item discount,
    /// shipping, shipping discount, payment charges and order discount each have such a pair.
    /// </summary>
    public decimal ItemsSubtotalExclTax { get; set; }

    public decimal ItemsSubtotalTax { get; set; }

    public decimal ItemLevelDiscountExclTax { get; set; }

    public decimal ItemLevelDiscountTax { get; set; }

    public decimal ShippingCostExclTax { get; set; }

    public decimal ShippingCostTax { get; set; }

    public decimal ShippingCostDiscountExclTax { get; set; }

    public decimal ShippingCostDiscountTax { get; set; }

    public decimal PaymentAdditionalChargesExclTax { get; set; }

    public decimal PaymentAdditionalChargesTax { get; set; }

    public decimal OrderLevelDiscountExclTax { get; set; }

    public decimal OrderLevelDiscountTax { get; set; }

    /// <summary>
    /// The totals are stored values; nothing in this class computes them from the parts above or
    /// keeps them in step.
    /// </summary>
    public decimal OrderTotalExclTax { get; set; }

    public decimal OrderTotalTax { get; set; }

    // Set by the database when the order is stored.
    [RestmeDbColumn(RestmeDbColumnType.ReadOnly)]
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Unlike CreatedOnUtc, this has no ReadOnly column attribute, so it is written with the rest
    /// of the order.
    /// </summary>
    public DateTime UpdatedOnUtc { get; set; }
}

public class SalesOrderCollection : BaseEntityCollection<SalesOrder>
{
}

public class SalesOrderQuery
{
    public long AccountId { get; set; }

    public long CustomerId { get; set; }

    public string NameKeywords { get; set; }

    /// <summary>
    /// Two separate filters: OrderStatus is the order's own status and Status is its EntityStatus.
    /// Both are nullable so either can be left out.
    /// </summary>
    public OrderStatus? OrderStatus { get; set; }

    public EntityStatus? Status { get; set; }

    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }

    public bool SkipCache { get; set; }
}
