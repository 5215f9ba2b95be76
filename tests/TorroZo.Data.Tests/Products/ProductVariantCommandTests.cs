/*
 * Checks product variants. The first variant of a product is the default, and listings put the
 * higher sort order first. The default moves when another variant is made default or when the
 * default is deleted. The tests also cover forcing a variant out of stock, status changes and
 * status filters, regeneration, new attribute links and listing only one price group's tier
 * prices.
 */
using TorroZo.Common.Products;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class ProductVariantCommandTests
{
    [Fact]
    public async Task Variants_are_created_listed_and_the_default_moves_on_update_and_delete()
    {
        var product = await Make.Product(Make.Account());
        var red = await Make.Variant(product.Id, "Red");
        var blue = await Make.Variant(product.Id, "Blue", sortOrder: 1);
        // Red, made first, is the default; Blue is not.
        Assert.True(red.IsDefaultVariant);
        Assert.False(blue.IsDefaultVariant);

        var listed = await ProductVariantCommand.GetVariantsAsync(new ProductVariantQuery
            { ProductId = product.Id, SkipCache = true });
        // Blue has sort order 1 and Red 0, so Blue is listed first.
        Assert.Equal([blue.Id, red.Id], listed.Select(v => v.Id));

        blue.Name = "Navy";
        blue.IsDefaultVariant = true;
        var navy = await ProductVariantCommand.UpdateVariantAsync(blue);
        Assert.Equal("Navy", navy.Name);
        Assert.True(navy.IsDefaultVariant);
        // Making Blue the default takes the flag off Red.
        Assert.False((await ProductVariantCommand.GetVariantAsync(red.Id, skipCache: true)).IsDefaultVariant);

        Assert.True(await ProductVariantCommand.DeleteVariantAsync(blue.Id));
        // Deleting the default Blue hands the flag back to Red.
        Assert.True((await ProductVariantCommand.GetVariantAsync(red.Id, skipCache: true)).IsDefaultVariant);
        // A variant without a name is refused.
        Assert.Null(await ProductVariantCommand.CreateVariantAsync(new ProductVariant { ProductId = product.Id }, [1]));
    }

    [Fact]
    public async Task A_variant_is_forced_out_of_stock_and_deactivated_and_a_status_filter_lists_only_those()
    {
        var product = await Make.Product(Make.Account());
        var red = await Make.Variant(product.Id, "Red");
        var blue = await Make.Variant(product.Id, "Blue");

        Assert.True((await ProductVariantCommand.ForceVariantStockAsync(red.Id, true)).ForceOutOfStock);
        Assert.Equal(EntityStatus.Inactive,
            (await ProductVariantCommand.ChangeVariantStatusAsync(blue.Id, EntityStatus.Inactive)).Status);
        var inactive = await ProductVariantCommand.GetVariantsAsync(new ProductVariantQuery
            { ProductId = product.Id, Statuses = [EntityStatus.Inactive], SkipCache = true });
        Assert.Equal([blue.Id], inactive.Select(v => v.Id));
        // Forcing Red out of stock leaves Blue unforced.
        Assert.False((await ProductVariantCommand.GetVariantAsync(blue.Id, skipCache: true)).ForceOutOfStock);
    }

    [Fact]
    public async Task A_default_variant_set_back_to_approved_leaves_one_default_and_regenerating_without_it_picks_another()
    {
        var product = await Make.Product(Make.Account());
        var red = await Make.Variant(product.Id, "Red");
        var blue = await Make.Variant(product.Id, "Blue");
        await ProductVariantCommand.ChangeVariantStatusAsync(red.Id, EntityStatus.Inactive);
        await ProductVariantCommand.ChangeVariantStatusAsync(red.Id, EntityStatus.Approved);
        var listed = await ProductVariantCommand.GetVariantsAsync(new ProductVariantQuery { ProductId = product.Id, SkipCache = true });
        // After Red is set inactive and then approved, Blue is the only default; Red does not take
        // the flag back.
        Assert.Equal([blue.Id], listed.Where(v => v.IsDefaultVariant).Select(v => v.Id));

        // Regenerating with Blue in the list passed last returns Red as the sole default.
        var regenerated = await ProductVariantCommand.RegenerateVariantsAsync(product.Id, null, [blue]);
        Assert.Equal([red.Id], regenerated.Where(v => v.IsDefaultVariant).Select(v => v.Id));
    }

    [Fact]
    public async Task A_variant_with_no_attribute_links_takes_new_ones_and_a_price_group_lists_only_its_prices()
    {
        var product = await Make.Product(Make.Account());
        var red = await Make.Variant(product.Id, "Red");
        using (var db = new DbCentre())
            await db.ExecuteAsync("delete from EntityFieldValues_ProductVariant where EntityId = @Id", new { red.Id });
        // The update with a new attribute value id still returns Red.
        Assert.Equal(red.Id, (await ProductVariantCommand.UpdateVariantAsync(red, [Random.Shared.NextInt64(1, long.MaxValue)]))?.Id);

        var group = Random.Shared.NextInt64(1, long.MaxValue);
        await TierPriceCommand.CreateTierPriceAsync(new TierPrice { ProductId = product.Id, CurrencyId = 1, UnitPrice = 10 });
        var grouped = await TierPriceCommand.CreateTierPriceAsync(new TierPrice
            { ProductId = product.Id, TierPriceGroupId = group, CurrencyId = 1, UnitPrice = 5 });
        var listed = await ProductVariantCommand.GetVariantsAsync(new ProductVariantQuery
            { ProductId = product.Id, PriceGroupId = group, SkipCache = true });
        // The ungrouped price of 10 is left out, and only the price in the queried group comes
        // back.
        Assert.Equal([grouped.Id], Assert.Single(listed).TierPrices.Select(p => p.Id));
    }
}
