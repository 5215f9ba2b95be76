/*
 * Exercises a product's tier prices: creating them, listing them, matching an order quantity to a
 * quantity range, updating and deleting them. It also covers the rules that keep ranges of the
 * same scope from overlapping. The Create helper fills in the fields every test repeats, with
 * currency 1. Variant and group default to 0, so a price belongs to the product itself.
 * Overlapping ranges and a refused delete surface as TorroZoDbException, and reads use skipCache
 * wherever a test must see its own writes.
 */
using TorroZo.Common.Products;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class TierPriceCommandTests
{
    /// <summary>
    /// A maximum of 0 still matches quantity 5 in the group and variant test below, so there it
    /// acts as a range with no upper end.
    /// </summary>
    private static Task<TierPrice> Create(long product, decimal price, int min, int max, long variant = 0, long group = 0) =>
        TierPriceCommand.CreateTierPriceAsync(new TierPrice
        {
            ProductId = product, ProductVariantId = variant, TierPriceGroupId = group, CurrencyId = 1, UnitPrice = price,
            MinimumOrderQuantity = min, MaximumOrderQuantity = max
        });

    [Fact]
    public async Task Prices_are_created_listed_matched_updated_and_deleted_but_the_default_stays()
    {
        var product = await Make.Product(Make.Account());
        var few = await Create(product.Id, 10, 1, 9);
        var many = await Create(product.Id, 8, 10, 99);
        // Only the first price made for the product becomes its default price.
        Assert.Equal((true, false), (few.IsDefaultPrice, many.IsDefaultPrice));

        // Page 0 of size 10 holds both prices, the 1..9 tier first.
        Assert.Equal([few.Id, many.Id], (await TierPriceCommand.GetTierPricesAsync(0, 10, product.Id)).Select(p => p.Id));
        // Quantity 15 falls inside 10..99, so the cheaper tier is matched rather than the 1..9
        // one.
        Assert.Equal(many.Id, (await TierPriceCommand.GetMatchedTierPriceAsync(product.Id, 15)).Id);
        many.UnitPrice = 7;
        Assert.Equal(7, (await TierPriceCommand.UpdateTierPriceAsync(many)).UnitPrice);
        Assert.True(await TierPriceCommand.DeleteTierPriceAsync(many.Id));
        Assert.Equal([few.Id], (await TierPriceCommand.GetTierPricesAsync(0, 10, product.Id)).Select(p => p.Id));

        // 5..20 overlaps the remaining 1..9 range, so creation is refused. The default price
        // cannot be deleted either.
        await Assert.ThrowsAsync<TorroZoDbException>(() => Create(product.Id, 9, 5, 20));
        await Assert.ThrowsAsync<TorroZoDbException>(() => TierPriceCommand.DeleteTierPriceAsync(few.Id));
    }

    [Fact]
    public async Task A_changed_price_shows_the_previous_one_and_reaches_the_cached_variant_through_the_price_engine()
    {
        var product = await Make.Product(Make.Account(), price: 9.5m);
        // Making the product with a price leaves that price as its first tier price.
        var price = (await ProductCommand.GetProductAsync(product.Id, skipCache: true)).TierPrices[0];
        price.UnitPrice = 8;
        await TierPriceCommand.UpdateTierPriceAsync(price);
        // After the update the product reports the replaced 9.5 as its previous unit price.
        Assert.Equal(9.5m, (await ProductCommand.GetProductAsync(product.Id, skipCache: true)).PreviousUnitPrice.UnitPrice);

        var variant = await Make.Variant(product.Id, "Red");
        // The variant gets its own price of 12 with a maximum of 0.
        var own = await Create(product.Id, 12, 1, 0, variant.Id);
        await OeCore.Instance.ProductPriceEngine.RefreshCacheForProductVariantAsync(variant.Id);
        own.UnitPrice = 11;
        await TierPriceCommand.UpdateTierPriceAsync(own);
        // The variant still shows 12 after the update to 11, because its assigned price is read
        // from the price engine cache, which only the explicit refresh below brings up to date.
        Assert.Equal(12, (await ProductVariantCommand.GetVariantAsync(variant.Id)).AssignedUnitPrice.UnitPrice);
        await OeCore.Instance.ProductPriceEngine.RefreshCacheForProductVariantAsync(variant.Id);
        var cached = await ProductVariantCommand.GetVariantAsync(variant.Id);
        // After the refresh the cache holds 11 as the assigned price and 12 as the previous one.
        Assert.Equal((11, 12), (cached.AssignedUnitPrice.UnitPrice, cached.PreviousUnitPrice.UnitPrice));
    }

    [Fact]
    public async Task A_range_inside_another_conflicts_and_an_update_keeps_the_status_it_is_asked_to_save()
    {
        var product = await Make.Product(Make.Account());
        var wide = await Create(product.Id, 10, 1, 100);
        // 10..20 lies wholly inside 1..100, so it conflicts even though neither of its ends
        // touches an existing bound.
        await Assert.ThrowsAsync<TorroZoDbException>(() => Create(product.Id, 9, 10, 20));
        var other = await Create(product.Id, 8, 200, 300);
        (other.MinimumOrderQuantity, other.MaximumOrderQuantity) = (20, 30);
        // Moving 200..300 to 20..30 would place it inside 1..100, so the update is refused too.
        await Assert.ThrowsAsync<TorroZoDbException>(() => TierPriceCommand.UpdateTierPriceAsync(other));

        other.Status = EntityStatus.Inactive;
        (other.MinimumOrderQuantity, other.MaximumOrderQuantity) = (200, 300);
        // The range is restored first so this update cannot conflict. With updateStatus true, the
        // Inactive status set on the object is saved and returned.
        Assert.Equal(EntityStatus.Inactive, (await TierPriceCommand.UpdateTierPriceAsync(other, updateStatus: true)).Status);
    }

    [Fact]
    public async Task Prices_of_a_group_or_variant_neither_match_nor_conflict_with_the_base_price()
    {
        var product = await Make.Product(Make.Account());
        var variant = await Make.Variant(product.Id, "Red");
        // A random group id keeps this test's grouped price apart from those of other tests
        // sharing the database.
        var group = Random.Shared.NextInt64(1, long.MaxValue);
        // Three prices with the same 1..0 range coexist because base, group and variant prices are
        // checked for overlap separately.
        var basePrice = await Create(product.Id, 10, 1, 0);
        var grouped = await Create(product.Id, 5, 1, 0, group: group);
        var own = await Create(product.Id, 7, 1, 0, variant.Id);

        // Without a group or variant, quantity 5 matches the base price, not the cheaper group or
        // variant prices.
        Assert.Equal(basePrice.Id, (await TierPriceCommand.GetMatchedTierPriceAsync(product.Id, 5)).Id);
        Assert.Equal(grouped.Id, (await TierPriceCommand.GetMatchedTierPriceAsync(product.Id, 5, tierPriceGroupId: group)).Id);
        Assert.Equal(own.Id, (await TierPriceCommand.GetMatchedTierPriceAsync(product.Id, 5, variant.Id)).Id);
        basePrice.UnitPrice = 9;
        // Updating the base price is not blocked by the group and variant prices that share its
        // range.
        Assert.Equal(9, (await TierPriceCommand.UpdateTierPriceAsync(basePrice)).UnitPrice);
    }
}
