/*
 * Ties a product to a site and a sales channel by their ids.
 */
namespace TorroZo.Common.Products;

public class ProductPerformance : BaseEntity
{
    public long ProductId { get; set; }
    public long SiteId { get; set; }
    public long SalesChannelId { get; set; }
}
