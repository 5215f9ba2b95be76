/*
 * Counts for a customer summary: all customers and those in a period.
 */
namespace TorroZo.Common.Customers.Reports;

public class CustomerSummaryReport
{
    public int TotalCustomers { get; set; }

    public int TotalCustomersInPeriod { get; set; }
}
