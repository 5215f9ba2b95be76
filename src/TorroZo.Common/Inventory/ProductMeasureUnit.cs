namespace TorroZo.Common.Inventory;

// A measure unit as one product uses it.
public class ProductMeasureUnit : MeasureUnit
{
    public long ProductId { get; set; }
    public bool IsBaseUnit { get; set; }
    public decimal VolumeToBaseUnit { get; set; }
}

public class ProductMeasureUnitCollection : BaseEntityCollection<ProductMeasureUnit>
{
}
