/*
 * Customers are queried through the shared base query, with selects read from vw_Customers instead
 * of a table.
 */
using TorroZo.Common.Customers;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Customers;

public class CustomerDbQuery : RestmeDbQuery<Customer>
{
    public CustomerDbQuery(RestmeDb dbCentre) : base(dbCentre)
    {
    }

    public override string CustomSelectTableSource => "vw_Customers";
}
