/*
 * A report type that so far holds only an account id.
 */
namespace TorroZo.Common.Reporting;

public class ProductSortingOrderReport
{
    public long AccountId { get; set; }
}
