namespace TorroZo.Common.Inventory;

// The volume of a product (variant) held at an inventory location, in one measure unit.
public class ProductStock : BaseEntity
{
    public long ProductId { get; set; }
    public long ProductVariantId { get; set; }
    public long InventoryLocationId { get; set; }
    public long StockMeasurementUnitId { get; set; }
    public long BaseMeasureUnitId { get; set; }
    public decimal Volume { get; set; }
    /// <summary>
    /// Volume restated in BaseMeasureUnitId instead of StockMeasurementUnitId.
    /// </summary>
    public decimal VolumeToBaseUnit { get; set; }
    public DateTime LastUpdatedOnUtc { get; set; }
}

/// <summary>
/// Product 7's stocks are cached under the key "product_7".
/// </summary>
public class ProductStockCollection : BaseEntityCollection<ProductStock>
{
    // The cache key of a product's stocks.
    public static string GetStocksByProductIndexId(long productId) => $"product_{productId}";
}
