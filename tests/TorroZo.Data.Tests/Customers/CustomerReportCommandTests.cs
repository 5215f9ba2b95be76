/*
 * Checks a customer's order summary. Cancelled and deleted orders are left out, and an optional
 * date range limits the summary to orders created in that period. Orders are inserted with plain
 * SQL for a random customer id, with tax set to a fifth of the total.
 */
using TorroZo.Common.Sales;
using TorroZo.Data.Reporting;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class CustomerReportCommandTests
{
    [Fact]
    public async Task A_customer_s_order_summary_leaves_out_cancelled_deleted_and_out_of_period_orders()
    {
        var customer = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        // CreatedOnUtc is the database's own on insert: a plain statement sets it in the past
        async Task Order(decimal total, OrderStatus orderStatus, EntityStatus status, int daysAgo) =>
            await db.SalesOrders.FullQuery("insert into SalesOrders (CustomerId, OrderTotalExclTax, OrderTotalTax, " +
                    "OrderStatus, Status, CreatedOnUtc) values (@customer, @total, @total / 5, @orderStatus, @status, @at)")
                .Params(new { customer, total, orderStatus, status, at = DateTime.UtcNow.AddDays(-daysAgo) })
                .ExecuteAsync();
        await Order(100, OrderStatus.New, EntityStatus.Active, 1);
        await Order(50, OrderStatus.Completed, EntityStatus.Active, 2);
        await Order(70, OrderStatus.Cancelled, EntityStatus.Active, 1);
        await Order(80, OrderStatus.New, EntityStatus.Deleted, 1);
        await Order(30, OrderStatus.New, EntityStatus.Active, 40);

        var all = await CustomerReportCommand.GetCustomerOrderSummaryAsync(customer);
        // The new order (100), the completed one (50) and the 40-day-old one (30) count, giving
        // 180 excluding tax, 36 tax and three orders. The cancelled 70 and the deleted 80 are left
        // out.
        Assert.Equal((customer, 180m, 36m, 3), (all.CustomerId, all.TotalOrderValueExclTax, all.TotalOrderTax,
            all.TotalOrderCount));
        var recent = await CustomerReportCommand.GetCustomerOrderSummaryAsync(customer, DateTime.UtcNow.AddDays(-30),
            DateTime.UtcNow);
        // Within the last 30 days the 40-day-old order drops out, leaving 150 over two orders.
        Assert.Equal((150m, 2), (recent.TotalOrderValueExclTax, recent.TotalOrderCount));
        // A customer with no orders gets a summary with a count of zero rather than null.
        Assert.Equal(0, (await CustomerReportCommand.GetCustomerOrderSummaryAsync(customer + 1)).TotalOrderCount);
    }
}
