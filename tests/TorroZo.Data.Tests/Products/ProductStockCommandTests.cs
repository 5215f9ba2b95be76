/*
 * Checks product stock commands. Stocks are created per location, listed, filtered by location,
 * and written back together with an operation log. A stock at zero drops out of listings.
 * Stock-outs for stock-controlled products take from one or more stocks and throw when asked for
 * more than is there.
 */
using TorroZo.Common.Inventory;
using TorroZo.Data.Inventory;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class ProductStockCommandTests
{
    private static Task<ProductStock> Stock(long product, long location, long unit, decimal volume) =>
        ProductStockCommand.GenerateNewProductStockAsync(new ProductStock
            { ProductId = product, InventoryLocationId = location, StockMeasurementUnitId = unit, Volume = volume });

    /// <summary>
    /// Builds a stock-out log by user 3. The stock id defaults to 0, which the stock-out tests
    /// keep.
    /// </summary>
    private static ProductStockOperationLog Log(long account, long product, long unit, decimal volume, long stock = 0) => new()
    {
        AccountId = account, ProductId = product, ProductStockId = stock, MeasureUnitId = unit, Volume = volume,
        OperationType = StockOperationType.StockOut, CreatedByUserId = 3, Status = EntityStatus.Active
    };

    [Fact]
    public async Task Stocks_are_created_listed_while_not_empty_operated_and_logged()
    {
        var account = Make.Account();
        var unit = await Make.Unit(account);
        var product = (await Make.Product(account, unit: unit)).Id;
        var shop = await Stock(product, 1, unit, 10);
        var store = await Stock(product, 2, unit, 4);

        // Both stocks are listed, the store before the shop.
        Assert.Equal([store.Id, shop.Id], (await ProductStockCommand.GetProductStocksAsync(0, 0, account, product)).Select(s => s.Id));
        Assert.Equal([shop.Id], (await ProductStockCommand.GetProductStocksAsync(0, 0, account, product,
            inventoryLocationIds: [1])).Select(s => s.Id));

        store.Volume = 0;
        // The store's volume is set to 0 and saved with a log of 4 taken out.
        Assert.Equal(0, (await ProductStockCommand.OperateProductStockAsync(Log(account, product, unit, 4, store.Id), store)).Volume);
        // At zero, the store no longer appears in the listing.
        Assert.Equal([shop.Id], (await ProductStockCommand.GetProductStocksAsync(0, 0, account, product)).Select(s => s.Id));
        Assert.Equal(4, Assert.Single(await ProductStockCommand.GetStockOperationLogsAsync(0, 10, account, product, 0, 2)).Volume);
        // A stock at location 0 is refused.
        Assert.Null(await Stock(product, 0, unit, 1));
    }

    [Fact]
    public async Task A_stock_out_takes_from_the_stock_and_refuses_more_than_there_is()
    {
        var account = Make.Account();
        var unit = await Make.Unit(account);
        var product = (await Make.Product(account, unit: unit, stockControl: true)).Id;
        var stock = await Stock(product, 1, unit, 10);

        using var db = new DbCentre();
        // Taking 4 of 10 succeeds and leaves 6.
        Assert.True(await ProductStockCommand.ProductStockOutAsync(Log(account, product, unit, 4), db));
        Assert.Equal(6, (await ProductStockCommand.GetProductStockAsync(stock.Id)).Volume);
        // Asking for 7 when only 6 remain throws instead of going below zero.
        await Assert.ThrowsAsync<TorroZoException>(() => ProductStockCommand.ProductStockOutAsync(Log(account, product, unit, 7), db));
    }

    [Fact]
    public async Task A_stock_out_over_several_stocks_takes_only_the_rest_from_the_last_one()
    {
        var account = Make.Account();
        var unit = await Make.Unit(account);
        var product = (await Make.Product(account, unit: unit, stockControl: true)).Id;
        var first = await Stock(product, 1, unit, 5);
        var second = await Stock(product, 1, unit, 30);

        using var db = new DbCentre();
        // Taking 24 from stocks of 5 and 30 empties the first, then takes the remaining 24 - 5 =
        // 19 from the second, leaving 30 - 19 = 11.
        Assert.True(await ProductStockCommand.ProductStockOutAsync(Log(account, product, unit, 24), db));
        Assert.Equal(0, (await ProductStockCommand.GetProductStockAsync(first.Id)).Volume);
        Assert.Equal(11, (await ProductStockCommand.GetProductStockAsync(second.Id)).Volume);
        // There is one log per stock touched, holding the volume taken from it; Order() keeps the
        // log order out of the check.
        Assert.Equal([5, 19], (await ProductStockCommand.GetStockOperationLogsAsync(0, 10, account, product, 0, 0))
            .Select(l => l.Volume).Order());
    }
}
