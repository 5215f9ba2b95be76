/*
 * Counts and volumes of new and completed orders in one currency over a report period.
 */
namespace TorroZo.Common.Sales.Reports;

public class SalesOrderSummaryReport
{
    public long CurrencyId { get; set; }

    public string CurrencyDisplay { get; set; }

    public long TotalNewOrdersInPeriod { get; set; }

    public decimal TotalNewOrderVolume { get; set; }

    public long TotalCompletedOrdersInPeriod { get; set; }

    public decimal TotalCompletedOrderVolume { get; set; }
}
