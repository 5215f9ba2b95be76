/*
 * Loads the entity categories linked to a customer through EntityCategories_Customer rows, with an
 * optional status filter, on a caller-supplied DbCentre or a new one.
 */
using TorroZo.Common.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Customers;

public class CustomerGroupCommand
{
    public static async Task<EntityCategoryCollection>
        GetCustomerGroupsByCustomerIdAsync(
            long customerId, 
            EntityStatus? status = EntityStatus.Active,
            DbCentre? existingDb = null)
    {
        EntityCategoryCollection categories = new EntityCategoryCollection();
        // Zero or negative ids skip the query and return the empty collection.
        if (customerId > 0)
        {
            using (DbCentre newDb = new DbCentre())
            {
                // A supplied connection is used instead of the new one, which is still created and
                // then disposed when the using block ends.
                DbCentre dbCentre = existingDb ?? newDb;

                string where = "Id in (select entityCategoryId from EntityCategories_Customer where entityId = @customerId)";
                
                // A null status leaves out the filter, so categories of every status match; the
                // status parameter is still sent but unreferenced.
                if (status.HasValue)
                {
                    where += " and status = @status";
                }
                
                
                categories =
                    await dbCentre.EntityCategories
                        .Query<EntityCategory>(condition: where)
                        .Params(new
                        {
                            customerId,
                            status
                        }).FetchAsync<EntityCategory, EntityCategoryCollection>();
            }
        }

        return categories;
    }
}
