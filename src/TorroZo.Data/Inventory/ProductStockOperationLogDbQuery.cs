/*
 * Stock operation logs are queried through the shared base query, with selects read from
 * vw_ProductStockOperationLogs.
 */
using TorroZo.Common.Inventory;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Inventory;

public class ProductStockOperationLogDbQuery : RestmeDbQuery<ProductStockOperationLog>
{
    public ProductStockOperationLogDbQuery(RestmeDb db)
        : base(db)
    {
    }

    public override string CustomSelectTableSource => "vw_ProductStockOperationLogs";
}
