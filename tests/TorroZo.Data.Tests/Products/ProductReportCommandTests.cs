/*
 * Checks the general product feed and the sorting report for an account. The feed lists the
 * priced, active products. No sorting report comes back for a fresh account without products.
 */
using TorroZo.Common.Reporting;
using TorroZo.Data.Products;
using TorroZo.Data.Reporting;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class ProductReportCommandTests
{
    [Fact]
    public async Task The_feed_lists_the_active_priced_products_of_an_account()
    {
        var account = Make.Account();
        var shirt = await Make.Product(account, "Shirt", price: 5);
        var hat = await Make.Product(account, "Hat", price: 3);
        await Make.Product(account, "Unpriced");

        var feed = await ProductReportCommand.GetProductFeedGeneralReportAsync(new ProductGeneralFeedQuery { AccountId = account });
        // Unpriced is left out of the feed, and Hat is listed before Shirt.
        Assert.Equal([hat.Id, shirt.Id], feed.Select(i => i.Id));
        Assert.True(await ProductCommand.UpdateProductStatusAsync([hat.Id], EntityStatus.Inactive));
        feed = await ProductReportCommand.GetProductFeedGeneralReportAsync(new ProductGeneralFeedQuery { AccountId = account });
        // Once Hat is inactive, only Shirt stays in the feed.
        Assert.Equal([shirt.Id], feed.Select(i => i.Id));

        Assert.Equal(account, (await ProductReportCommand.GetProductSortingReportAsync(account)).AccountId);
        Assert.Null(await ProductReportCommand.GetProductSortingReportAsync(Make.Account()));
    }
}
