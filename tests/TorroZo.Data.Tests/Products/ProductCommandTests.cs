/*
 * Drives products for fresh accounts through create, list, tier pricing, update and status change.
 * It also covers search by name or SKU, paging, sorting limited to one account, and a summary
 * count.
 */
using TorroZo.Common.Products;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class ProductCommandTests
{
    [Fact]
    public async Task Products_are_created_with_their_price_listed_updated_and_deactivated()
    {
        var account = Make.Account();
        var shirt = await Make.Product(account, "Shirt", sortOrder: 2, price: 9.5m);
        var hat = await Make.Product(account, "Hat", sortOrder: 1);

        var listed = await ProductCommand.GetProductsAsync(new ProductQuery { QueryingAccountId = account, SkipCache = true });
        // Shirt has sort order 2 and Hat 1, so the listing puts the higher sort order first.
        Assert.Equal([shirt.Id, hat.Id], listed.Select(p => p.Id));
        // The current unit price given at create comes back as the product's only tier price.
        Assert.Equal(9.5m, Assert.Single(listed[0].TierPrices).UnitPrice);
        var (wholesale, red) = (Make.Account(), await Make.Variant(shirt.Id, "Red"));
        // Adds two wholesale prices: 8 for the product itself (variant 0) and 7 for the Red
        // variant.
        foreach (var (variant, price) in new[] { (0L, 8m), (red.Id, 7m) })
            await TierPriceCommand.CreateTierPriceAsync(new TierPrice
                { ProductId = shirt.Id, ProductVariantId = variant, TierPriceGroupId = wholesale, CurrencyId = 1, UnitPrice = price });
        // Asked for Red in the wholesale group, the product's current price is the variant's 7,
        // not the product-wide 8.
        var seen = await ProductCommand.GetProductAsync(shirt.Id, red.Id, wholesale, skipCache: true);
        Assert.Equal((7m, 2), (seen.CurrentUnitPrice?.UnitPrice, seen.TierPrices.Count));

        hat.Name = "Cap";
        Assert.Equal("Cap", (await ProductCommand.UpdateProductAsync(hat)).Name);
        Assert.True(await ProductCommand.UpdateProductStatusAsync([shirt.Id], EntityStatus.Inactive));
        Assert.Equal(EntityStatus.Inactive, (await ProductCommand.GetProductAsync(shirt.Id, skipCache: true)).Status);
        // A product sent without an account id is not updated.
        Assert.Null(await ProductCommand.UpdateProductAsync(new Product { Id = hat.Id, Name = "No account" }));
    }

    [Fact]
    public async Task A_search_finds_by_name_or_sku_pages_count_all_and_sorting_keeps_to_the_account()
    {
        var account = Make.Account();
        var red = await Make.Product(account, "Red shirt", sortOrder: 3);
        var blue = await Make.Product(account, "Blue SHIRT", sortOrder: 2);
        var sku = await ProductCommand.CreateProductAsync(new Product { AccountId = account, Name = "Cap", Sku = "shirt" });
        await Make.Product(account, "Hat");

        var page = await ProductCommand.GetProductsAsync(new ProductQuery
            { QueryingAccountId = account, NameKeywords = "shirt", PageSize = 2, SkipCache = true });
        // The search for shirt matches Red shirt and Blue SHIRT whatever the case, and matches Cap
        // by its SKU. With page size 2, the page holds sort orders 3 and 2, while the total still
        // counts all three matches.
        Assert.Equal([red.Id, blue.Id], page.Select(p => p.Id));
        Assert.Equal(3, page.TotalRecordsCount);

        var other = await Make.Product(Make.Account(), "Other");
        // One of the ids belongs to another account, so the call returns false.
        Assert.False(await ProductCommand.UpdateProductSortingAsync(account, [sku.Id, other.Id], 9));
        Assert.True(await ProductCommand.UpdateProductSortingAsync(account, [sku.Id], 9));
        var first = await ProductCommand.GetProductsAsync(new ProductQuery { QueryingAccountId = account, PageSize = 1, SkipCache = true });
        // Sort order 9 now puts Cap first in a one-row page.
        Assert.Equal(sku.Id, first[0].Id);
        Assert.Equal(4, (await ProductCommand.GetProductSummaryReportAsync(account)).TotalProducts);
    }
}
