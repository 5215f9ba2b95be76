namespace TorroZo.Common.Inventory;

// A measure unit that a product is counted in, and its volume in the product's base unit.
[RestmeTable("MeasureUnitsInProducts")]
public class MeasureUnitInProduct
{
    public long ProductId { get; set; }
    public long MeasureUnitId { get; set; }
    public bool IsBaseUnit { get; set; }
    public decimal VolumeToBaseUnit { get; set; }
}
