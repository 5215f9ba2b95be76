/*
 * Defines a product variant offered in one sales channel at one price group. The paged query
 * selects feed items by account, product ids, variant ids, channel and price group.
 */
namespace TorroZo.Common.Reporting;

// A product (variant) as one sales channel's price group offers it.
public class ProductGeneralFeedItem : BaseEntity
{
    public long AccountId { get; set; }
    public long ProductVariantId { get; set; }
    public long SalesChannelId { get; set; }
    public long PriceGroupId { get; set; }
}

public class ProductGeneralFeedItemCollection : BaseEntityCollection<ProductGeneralFeedItem>
{
}

public class ProductGeneralFeedQuery
{
    public long AccountId { get; set; }
    public long[] ProductIds { get; set; }
    public long[] ProductVariantIds { get; set; }
    public long SalesChannelId { get; set; }
    public long PriceGroupId { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}
