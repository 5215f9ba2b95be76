namespace TorroZo.Common.Sales;

// Stored as a number: the reports count 40 as completed and leave 30 out of the order totals.
public enum OrderStatus
{
    New = 10,
    Cancelled = 30,
    Completed = 40
}
