/*
 * Counts of products: the overall total and the total within a period.
 */
namespace TorroZo.Common.Products.Reports;

public class ProductSummaryReport
{
    public int TotalProducts { get; set; }
    public int TotalProductsInPeriod { get; set; }
}
