/*
 * Defines a customer's quote in a sales channel, with billing and shipping address ids and its
 * items. Each item points back to the quote through QuoteId.
 */
namespace TorroZo.Common.Sales;

public class Quote : BaseEntity
{
    public long AccountId { get; set; }

    public long CustomerId { get; set; }

    public long SalesChannelId { get; set; }

    public long BillingAddressId { get; set; }

    public long ShippingAddressId { get; set; }

    public QuoteItemCollection QuoteItems { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public class QuoteItem : BaseEntity
{
    public long QuoteId { get; set; }
}

public class QuoteItemCollection : BaseEntityCollection<QuoteItem>
{
}
