/*
 * Maps one row linking a shipping method to an address location, with a flag marking whether it is
 * an exclusion; inherited Id and Status are excluded columns.
 */
namespace TorroZo.Common.Shipping;

[RestmeTable("ShippingMethods_AddressLocations", ExcludedColumns = ["Id", "Status"])]
public class ShippingMethodLocationAssociation(): TorroZo.BaseEntity
{
    [RestmeDbColumn(RestmeDbColumnType.xLong)]
    public long ShippingMethodId { get; set; }
    
    [RestmeDbColumn(RestmeDbColumnType.xLong)]
    public long AddressLocationId { get; set; }
    
    [RestmeDbColumn(RestmeDbColumnType.Boolean)]
    public bool IsExclusion { get; set; }
}
