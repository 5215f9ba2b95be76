/*
 * Checks product sourcing with a promoter-created product that has a variant, a variant price and
 * a picture. The product is listed for in-store channels. It is then imported into a new account
 * with a chosen category, tax category and price group. The same import is refused once the tax
 * category is 0.
 */
using TorroZo.Common.Products;
using TorroZo.Common.Sales;
using TorroZo.Common.Storage;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class ProductSourcingCommandTests
{
    /// <summary>
    /// Creates a promoter product priced 5 in a new random price group, plus an in-store sales
    /// channel whose default price group is that same group. Returns the product and the channel
    /// id.
    /// </summary>
    internal static async Task<(Product Product, long Channel)> PromotedProduct(long account)
    {
        var group = Random.Shared.NextInt64(1, long.MaxValue);
        var product = await ProductCommand.CreateProductAsync(new Product
        {
            AccountId = account, Name = "Shirt", IsPromoterCreatedProduct = true, DefaultUnitPriceTierPriceGroupId = group,
            CurrentUnitPrice = new TierPrice { UnitPrice = 5, CurrencyId = 1, TierPriceGroupId = group }
        });
        using var db = new DbCentre();
        var channel = await db.SalesChannels.Insert(new SalesChannel
            { Name = "Shop", ChannelType = SalesChannelType.InStore, DefaultPriceGroupId = group }).ExecuteInsertAsync();
        return (product, channel);
    }

    [Fact]
    public async Task A_promoted_product_is_listed_for_its_channel_type_and_imported_with_its_variants_and_prices()
    {
        // The product is made under the account that OeCore.Instance holds as TorroZoAccountId.
        var (product, _) = await PromotedProduct(OeCore.Instance.TorroZoAccountId);
        var red = await Make.Variant(product.Id, "Red");
        var price = await TierPriceCommand.CreateTierPriceAsync(new TierPrice { ProductId = product.Id, ProductVariantId = red.Id, CurrencyId = 1, UnitPrice = 7 });
        using (var db = new DbCentre())
            await ProductPictureCommand.CreateProductPictureAsync(product.Id,
                await db.FileItems.Insert(new FileItem { Name = "red" }).ExecuteInsertAsync(), red.Id, isDefaultPicture: true);
        var sourced = Assert.Single(await ProductSourcingCommand.GetProductVariantsAsync(new ProductVariantQuery { ProductId = product.Id }));
        // The variant's current price is the tier price just made for it, and it carries the
        // single default picture.
        Assert.Equal((price.Id, 1), (sourced.CurrentUnitPrice?.Id, sourced.Pictures?.Count));
        var listed = await ProductSourcingCommand.GetProductsAsync(new ProductQuery { SalesChannelType = SalesChannelType.InStore });
        // Contains is used rather than Equal because other in-store products in the shared
        // database may be listed too.
        Assert.Contains(product.Id, listed.Select(p => p.Id));

        var account = Make.Account();
        var param = new ProductSourcingImportParam
            { ProductId = product.Id, AccountId = account, ProductCategoryId = 3, TaxCategoryId = 4, PriceGroupId = 6 };
        Assert.True(await ProductSourcingCommand.ImportProductAsync(param));
        var copy = Assert.Single(await ProductCommand.GetProductsAsync(new ProductQuery { QueryingAccountId = account, SkipCache = true }));
        // The copy keeps the name, takes category 3, and its first tier price sits in price group
        // 6.
        Assert.Equal(("Shirt", 3L, 6L), (copy.Name, copy.ProductCategoryId, copy.TierPrices[0].TierPriceGroupId));
        var copied = Assert.Single(await ProductSourcingCommand.GetProductVariantsAsync(new ProductVariantQuery { ProductId = copy.Id }));
        // The Red variant and its price of 7 are copied along with the product.
        Assert.Equal(("Red", 7m), (copied.Name, copied.CurrentUnitPrice?.UnitPrice));
        param.TaxCategoryId = 0;
        Assert.False(await ProductSourcingCommand.ImportProductAsync(param));
    }
}
