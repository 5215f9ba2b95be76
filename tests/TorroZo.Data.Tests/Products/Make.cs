/*
 * Creates the accounts, products, measure units and variants that the product tests build on. Each
 * record is made through the data commands themselves, so each test starts from rows under an
 * account of its own.
 */
using TorroZo.Common.Inventory;
using TorroZo.Common.Products;
using TorroZo.Data.Inventory;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

// Records that the product tests start from.
internal static class Make
{
    /// <summary>
    /// Draws a random id from 2 up to long.MaxValue minus one. Tests sharing the database rarely
    /// collide, and the id is never 0, which the location test expects to be refused.
    /// </summary>
    public static long Account() => Random.Shared.NextInt64(2, long.MaxValue);

    /// <summary>
    /// A null price leaves the product without a current unit price; any other price becomes a tier
    /// price in currency 1.
    /// </summary>
    public static Task<Product> Product(long account, string name = "Shirt", long sortOrder = 0, long unit = 0,
        decimal? price = null, bool stockControl = false) =>
        ProductCommand.CreateProductAsync(new Product
        {
            AccountId = account, Name = name, SortOrder = sortOrder, DefaultStockMeasureUnitId = unit,
            StockControlEnabled = stockControl,
            CurrentUnitPrice = price == null ? null : new TierPrice { UnitPrice = price.Value, CurrencyId = 1 }
        });

    public static async Task<long> Unit(long account, string name = "Piece") =>
        (await MeasureUnitCommand.CreateUnitAsync(new MeasureUnit { AccountId = account, Name = name })).Id;

    /// <summary>
    /// Passes a single random attribute value id in the list the create call takes.
    /// </summary>
    public static Task<ProductVariant> Variant(long productId, string name, long sortOrder = 0) =>
        ProductVariantCommand.CreateVariantAsync(new ProductVariant
            { ProductId = productId, Name = name, SortOrder = sortOrder }, [Random.Shared.NextInt64(1, long.MaxValue)]);
}
