using TorroZo.Common.Products;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class TierPriceCommandTests
{
    private static Task<TierPrice> Create(long product, decimal price, int min, int max, long variant = 0) =>
        TierPriceCommand.CreateTierPriceAsync(new TierPrice
        {
            ProductId = product, ProductVariantId = variant, CurrencyId = 1, UnitPrice = price,
            MinimumOrderQuantity = min, MaximumOrderQuantity = max
        });

    [Fact]
    public async Task Prices_are_created_listed_matched_updated_and_deleted_but_the_default_stays()
    {
        var product = await Make.Product(Make.Account());
        var few = await Create(product.Id, 10, 1, 9);
        var many = await Create(product.Id, 8, 10, 99);
        Assert.Equal((true, false), (few.IsDefaultPrice, many.IsDefaultPrice));

        Assert.Equal([few.Id, many.Id], (await TierPriceCommand.GetTierPricesAsync(0, 10, product.Id)).Select(p => p.Id));
        Assert.Equal(many.Id, (await TierPriceCommand.GetMatchedTierPriceAsync(product.Id, 15)).Id);
        many.UnitPrice = 7;
        Assert.Equal(7, (await TierPriceCommand.UpdateTierPriceAsync(many)).UnitPrice);
        Assert.True(await TierPriceCommand.DeleteTierPriceAsync(many.Id));
        Assert.Equal([few.Id], (await TierPriceCommand.GetTierPricesAsync(0, 10, product.Id)).Select(p => p.Id));

        await Assert.ThrowsAsync<TorroZoDbException>(() => Create(product.Id, 9, 5, 20));
        await Assert.ThrowsAsync<TorroZoDbException>(() => TierPriceCommand.DeleteTierPriceAsync(few.Id));
    }

    [Fact]
    public async Task A_changed_price_shows_the_previous_one_and_reaches_the_cached_variant_through_the_price_engine()
    {
        var product = await Make.Product(Make.Account(), price: 9.5m);
        var price = (await ProductCommand.GetProductAsync(product.Id, skipCache: true)).TierPrices[0];
        price.UnitPrice = 8;
        await TierPriceCommand.UpdateTierPriceAsync(price);
        Assert.Equal(9.5m, (await ProductCommand.GetProductAsync(product.Id, skipCache: true)).PreviousUnitPrice.UnitPrice);

        var variant = await Make.Variant(product.Id, "Red");
        var own = await Create(product.Id, 12, 1, 0, variant.Id);
        await OeCore.Instance.ProductPriceEngine.RefreshCacheForProductVariantAsync(variant.Id);
        own.UnitPrice = 11;
        await TierPriceCommand.UpdateTierPriceAsync(own);
        Assert.Equal(12, (await ProductVariantCommand.GetVariantAsync(variant.Id)).AssignedUnitPrice.UnitPrice);
        await OeCore.Instance.ProductPriceEngine.RefreshCacheForProductVariantAsync(variant.Id);
        var cached = await ProductVariantCommand.GetVariantAsync(variant.Id);
        Assert.Equal((11, 12), (cached.AssignedUnitPrice.UnitPrice, cached.PreviousUnitPrice.UnitPrice));
    }
}
