/*
 * Builds an aggregate order summary for one customer by assembling a SQL query that adds date
 * filters only for values that pass the SQL date check, then maps the single grouped row into a
 * report object. When the id is not positive or no row comes back, the caller still gets a report
 * that carries only the customer id.
 */
using TorroZo.Common.Reporting;

namespace TorroZo.Data.Reporting;

public static class CustomerReportCommand
{
    public static async Task<CustomerOrderSummaryReport> GetCustomerOrderSummaryAsync(long customerId,
        DateTime fromDateTimeUtc = default, DateTime toDateTimeUtc = default)
    {
        CustomerOrderSummaryReport? orderSummaryReport = null;
        // Non-positive ids skip the database entirely and fall through to the report that holds
        // only the id.
        if (customerId > 0)
        {
            using var db = new DbCentre();
            string queryStr =
                "select CustomerId, sum(OrderTotalExclTax) TotalOrderValueExclTax, sum(OrderTotalTax) TotalOrderTax, count(Id) TotalOrderCount from SalesOrders where status = 10 and OrderStatus not in (30) and customerId=@customerId";
            Dictionary<string, object?> queryParams = new Dictionary<string, object?>();
            queryParams.Add("customerId", customerId);

            // Both bounds are inclusive, and each one's clause and parameter are added together,
            // so the query text and the parameter set always match.
            if (DateTimeUtils.IsValidSqlDateTime(fromDateTimeUtc))
            {
                queryStr += "  and CreatedOnUtc>=@fromDateTimeUtc";
                queryParams.Add("fromDateTimeUtc", fromDateTimeUtc);
            }

            if (DateTimeUtils.IsValidSqlDateTime(toDateTimeUtc))
            {
                queryStr += "  and CreatedOnUtc<=@toDateTimeUtc";
                queryParams.Add("toDateTimeUtc", toDateTimeUtc);
            }


            // Grouping has to follow every where clause, so it is appended last; when no orders
            // match, the grouped query returns no row and the fallback below is used.
            queryStr += "  group by CustomerId";

            orderSummaryReport = await db.Customers.FullQuery(queryStr)
                .Params(queryParams)
                .FetchAsync<CustomerOrderSummaryReport>();
        }

        return orderSummaryReport ?? new CustomerOrderSummaryReport { CustomerId = customerId };
    }
}
