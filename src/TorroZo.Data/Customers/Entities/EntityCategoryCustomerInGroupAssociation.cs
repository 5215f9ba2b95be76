/*
 * Maps the EntityCategories_Customer rows that CustomerGroupCommand filters categories through,
 * with Id excluded, a CreatedOnUtc column tagged ReadOnly, and a collection type for them.
 */
using TorroZo.Common.Entities;

namespace TorroZo.Data.Customers.Entities;

[RestmeTable("EntityCategories_Customer",
    ExcludedColumns =new string[] { "Id" })]
public class EntityCategoryCustomerInGroupAssociation :
    EntityCategoryAssociation
{
    [RestmeDbColumn(columnName: "CreatedOnUtc", type: RestmeDbColumnType.ReadOnly)]
    public DateTime CreatedOnUtc { get; set; }
}

public class EntityCategoryCustomerInGroupAssociationCollection :
    BaseEntityCollection<EntityCategoryCustomerInGroupAssociation>;
