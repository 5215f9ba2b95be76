/*
 * Maps rows of EntityCategories_CustomerGroup with the Id and Status columns excluded, plus a
 * collection type for them.
 */
using TorroZo.Common.Entities;

namespace TorroZo.Data.Customers.Entities;


[RestmeTable("EntityCategories_CustomerGroup",
    ExcludedColumns = new []{"Id", "Status"})]
public class EntityCategoryCustomerGroupAssociation :
    EntityCategoryAssociation
{
}

public class EntityCategoryCustomerGroupAssociationCollection :
    BaseEntityCollection<EntityCategoryCustomerGroupAssociation>;
