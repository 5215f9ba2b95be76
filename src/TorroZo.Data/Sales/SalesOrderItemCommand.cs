/*
 * Loads sales order items, either one item by id straight from the database or all items of an
 * order. For a whole order it prefers the order cached in the platform index unless skipCache is
 * set. After any database read of an order's items, it starts a call to GetSalesOrderAsync in the
 * background and does not await it.
 */
using TorroZo.Common.Sales;

namespace TorroZo.Data.Sales;

public static class SalesOrderItemCommand
{
    public static async Task<SalesOrderItem?> GetSalesOrderItemAsync(long orderItemId)
    {
        if (orderItemId <= 0) return null;
        using var db = new DbCentre();
        return await db.SalesOrderItems.Query("Id = @orderItemId")
            .Params(new { orderItemId })
            .FetchAsync<SalesOrderItem>();
    }

    public static async Task<SalesOrderItemCollection> GetSalesOrderItemsAsync(long orderId, bool skipCache = false)
    {
        // Non-positive order ids give an empty collection rather than null.
        if (orderId <= 0) return [];

        var result = new SalesOrderItemCollection();
        if (!skipCache)
        {
            var existingOrder = await PlatformIndex.GetFromIndexAsync<SalesOrder>(orderId);
            // The cached order is used only when its id matches the requested one.
            if (existingOrder?.Id == orderId)
            {
                result = existingOrder.OrderItems;
            }

            // A cached order with null or empty items falls through to the database read instead
            // of returning nothing.
            if (result?.Count > 0) return result;
        }
        var db = new DbCentre();
        try
        {
            result = await db.SalesOrderItems.Query("OrderId = @orderId", "ProductSku, ProductId, ProductVariantSku")
                .Params(new
                {
                    orderId
                })
                .FetchAsync<SalesOrderItem, SalesOrderItemCollection>();
            
            // Started without awaiting, so the items are returned before that order fetch
            // finishes.
            ThreadUtils.RunInBackgroundAndForget(SalesOrderCommand.GetSalesOrderAsync(orderId, true, false, true));
            return result;
        }
        finally
        {
            db?.Dispose();
        }
    }
}
