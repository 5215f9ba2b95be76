/*
 * Maps an inventory-location category association to the EntityCategories_InventoryLocation table,
 * excluding Id and Status and adding LocationCode.
 */
using TorroZo.Common.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Inventory.Entities;

[RestmeTable("EntityCategories_InventoryLocation", ExcludedColumns = new[] { "Id", "Status" })]
public class InventoryLocationAssociation : EntityCategoryAssociation
{
    [RestmeDbColumn(EntityPropertyKeyName = nameof(LocationCode))]
    public string LocationCode { get; set; }
}
