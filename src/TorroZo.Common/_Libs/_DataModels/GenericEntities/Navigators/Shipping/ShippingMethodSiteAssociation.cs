namespace TorroZo.Common.Shipping;

[TorroZo.RestmeTable("ShippingMethods_Sites", ExcludedColumns = ["Id", "Status"])]
public class ShippingMethodSiteAssociation(): TorroZo.BaseEntity
{
    [TorroZo.RestmeDbColumn(TorroZo.RestmeDbColumnType.xLong)]
    public long ShippingMethodId { get; set; }
    
    [TorroZo.RestmeDbColumn(TorroZo.RestmeDbColumnType.xLong)]
    public long SiteId { get; set; }
    
    [TorroZo.RestmeDbColumn(TorroZo.RestmeDbColumnType.Boolean)]
    public bool IsExclusion { get; set; }
}
