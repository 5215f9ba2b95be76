/*
 * Product stock is queried through the shared base, with selects read from vw_ProductStocks.
 */
using TorroZo.Common.Inventory;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Inventory;

public class ProductStockDbQuery : RestmeDbQuery<ProductStock>
{
    public ProductStockDbQuery(RestmeDb db)
        : base(db)
    {
    }

    public override string CustomSelectTableSource => "vw_ProductStocks";
}
