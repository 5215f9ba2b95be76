/*
 * Checks that product performance is kept as one record per product and site, and another per
 * product and sales channel. An update for an existing site returns that same record.
 */
using TorroZo.Common.Products;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class ProductPerformanceCommandTests
{
    [Fact]
    public async Task A_product_has_one_performance_per_site_and_per_channel()
    {
        // The product id is a random number from Make.Account; no product row is created for it.
        var product = Make.Account();
        var site = await ProductPerformanceCommand.UpdatePerformanceAsync(new ProductPerformance { ProductId = product, SiteId = 3 });
        var channel = await ProductPerformanceCommand.UpdatePerformanceAsync(new ProductPerformance
            { ProductId = product, SalesChannelId = 4 });
        Assert.NotEqual(site.Id, channel.Id);

        Assert.Equal(site.Id, (await ProductPerformanceCommand.GetProductPerformanceAsync(product, siteId: 3)).Id);
        Assert.Equal(channel.Id, (await ProductPerformanceCommand.GetProductPerformanceAsync(product, salesChannelId: 4)).Id);
        // Sending site 3 again matches the existing record instead of adding one.
        var again = await ProductPerformanceCommand.UpdatePerformanceAsync(new ProductPerformance { ProductId = product, SiteId = 3 });
        Assert.Equal(site.Id, again.Id);
        // A performance with neither a site nor a channel is refused.
        Assert.Null(await ProductPerformanceCommand.UpdatePerformanceAsync(new ProductPerformance { ProductId = product }));
    }
}
