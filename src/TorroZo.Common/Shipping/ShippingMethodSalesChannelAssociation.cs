/*
 * Maps one row linking a shipping method to a sales channel, with a flag marking whether it is an
 * exclusion; inherited Id and Status are excluded columns.
 */
namespace TorroZo.Common.Shipping;

[RestmeTable("ShippingMethods_SalesChannels", ExcludedColumns = ["Id", "Status"])]
public class ShippingMethodSalesChannelAssociation: TorroZo.BaseEntity
{
    [RestmeDbColumn(RestmeDbColumnType.xLong)]
    public long ShippingMethodId { get; set; }
    
    [RestmeDbColumn(RestmeDbColumnType.xLong)]
    public long SalesChannelId { get; set; }
    
    [RestmeDbColumn(RestmeDbColumnType.Boolean)]
    public bool IsExclusion { get; set; }
}
