/*
 * Checks how SalesOrderItemCommand reads sales order items from the shared test database. Two
 * orders are built on one random account, and only the first order's items are read back. The test
 * checks that they come back sorted by SKU, that a cached read returns the same ids as an uncached
 * one, and that a single item can be read by its id.
 */
using TorroZo.Data.Sales;

namespace TorroZo.Data.Tests.Sales;

[Collection("db")]
public class SalesOrderItemCommandTests
{
    [Fact]
    public async Task The_items_of_an_order_are_read_by_order_sorted_by_sku_and_one_by_its_id()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var order = await SalesOrderCommand.CreateSalesOrderAsync(SalesOrderCommandTests.NewOrder(account, 5));
        // The second order on the same account shows that items are picked by order id, not by
        // account.
        await SalesOrderCommand.CreateSalesOrderAsync(SalesOrderCommandTests.NewOrder(account, 5));

        var items = await SalesOrderItemCommand.GetSalesOrderItemsAsync(order.Id, skipCache: true);
        Assert.Equal([("A", 20m), ("B", 10m)], items.Select(i => (i.ProductSku, i.SubtotalExclTax)));
        // This read leaves skipCache at its default, and its ids must match the uncached read
        // above.
        var cached = await SalesOrderItemCommand.GetSalesOrderItemsAsync(order.Id);
        Assert.Equal(items.Select(i => i.Id), cached.Select(i => i.Id));

        var one = await SalesOrderItemCommand.GetSalesOrderItemAsync(items[0].Id);
        Assert.Equal((order.Id, 8L, 3m), (one.OrderId, one.ProductId, one.Quantity));
    }

    [Fact]
    public async Task Id_0_reads_no_item()
    {
        // Id 0 yields null for a single item and an empty list for an order's items.
        Assert.Null(await SalesOrderItemCommand.GetSalesOrderItemAsync(0));
        Assert.Empty(await SalesOrderItemCommand.GetSalesOrderItemsAsync(0));
    }
}
