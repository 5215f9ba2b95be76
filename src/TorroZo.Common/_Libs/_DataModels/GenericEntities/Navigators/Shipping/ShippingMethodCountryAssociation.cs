namespace TorroZo.Common.Shipping;

[TorroZo.RestmeTable("ShippingMethods_Countries", ExcludedColumns = ["Id", "Status"])]
public class ShippingMethodCountryAssociation(): TorroZo.BaseEntity
{
    [TorroZo.RestmeDbColumn(TorroZo.RestmeDbColumnType.xLong)]
    public long ShippingMethodId { get; set; }
    
    [TorroZo.RestmeDbColumn(TorroZo.RestmeDbColumnType.xLong)]
    public long CountryId { get; set; }
    
    [TorroZo.RestmeDbColumn(TorroZo.RestmeDbColumnType.Boolean)]
    public bool IsExclusion { get; set; }
}
