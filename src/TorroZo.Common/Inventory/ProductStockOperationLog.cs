/*
 * Records an account's stock change for a product or variant, in a given unit and in the base
 * unit, with the user who made it and a sales order id.
 */
namespace TorroZo.Common.Inventory;

// One operation on a product stock.
public class ProductStockOperationLog : BaseEntity
{
    public long AccountId { get; set; }
    public long ProductStockId { get; set; }
    public long ProductId { get; set; }
    public long ProductVariantId { get; set; }
    public long MeasureUnitId { get; set; }
    public StockOperationType OperationType { get; set; }
    public decimal Volume { get; set; }
    public decimal VolumeInBaseUnit { get; set; }
    public long SalesOrderId { get; set; }
    public long CreatedByUserId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class ProductStockOperationLogCollection : BaseEntityCollection<ProductStockOperationLog>
{
}

/// <summary>
/// No member is 0, so an OperationType that was never set matches neither StockOut nor ProductOut.
/// </summary>
public enum StockOperationType
{
    StockOut = 1,
    ProductOut = 2
}
