namespace TorroZo.Common.Shipping;

[TorroZo.RestmeTable("ShippingMethods_SalesChannels", ExcludedColumns = ["Id", "Status"])]
public class ShippingMethodSalesChannelAssociation: TorroZo.BaseEntity
{
    [TorroZo.RestmeDbColumn(TorroZo.RestmeDbColumnType.xLong)]
    public long ShippingMethodId { get; set; }
    
    [TorroZo.RestmeDbColumn(TorroZo.RestmeDbColumnType.xLong)]
    public long SalesChannelId { get; set; }
    
    [TorroZo.RestmeDbColumn(TorroZo.RestmeDbColumnType.Boolean)]
    public bool IsExclusion { get; set; }
}
