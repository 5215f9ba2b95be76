/*
 * Maps one row linking a shipping method to a site, with a flag marking whether it is an
 * exclusion; inherited Id and Status are excluded columns.
 */
namespace TorroZo.Common.Shipping;

[RestmeTable("ShippingMethods_Sites", ExcludedColumns = ["Id", "Status"])]
public class ShippingMethodSiteAssociation(): TorroZo.BaseEntity
{
    [RestmeDbColumn(RestmeDbColumnType.xLong)]
    public long ShippingMethodId { get; set; }
    
    [RestmeDbColumn(RestmeDbColumnType.xLong)]
    public long SiteId { get; set; }
    
    [RestmeDbColumn(RestmeDbColumnType.Boolean)]
    public bool IsExclusion { get; set; }
}
