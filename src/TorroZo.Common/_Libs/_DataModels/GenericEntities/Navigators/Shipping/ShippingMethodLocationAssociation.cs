namespace TorroZo.Common.Shipping;

[TorroZo.RestmeTable("ShippingMethods_AddressLocations", ExcludedColumns = ["Id", "Status"])]
public class ShippingMethodLocationAssociation(): TorroZo.BaseEntity
{
    [TorroZo.RestmeDbColumn(TorroZo.RestmeDbColumnType.xLong)]
    public long ShippingMethodId { get; set; }
    
    [TorroZo.RestmeDbColumn(TorroZo.RestmeDbColumnType.xLong)]
    public long AddressLocationId { get; set; }
    
    [TorroZo.RestmeDbColumn(TorroZo.RestmeDbColumnType.Boolean)]
    public bool IsExclusion { get; set; }
}
