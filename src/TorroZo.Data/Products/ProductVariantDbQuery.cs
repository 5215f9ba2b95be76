/*
 * Product variant query whose selects read from the view vw_ProductVariants instead of the
 * entity's own table.
 */
using TorroZo.Common.Products;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Products;

public class ProductVariantDbQuery : RestmeDbQuery<ProductVariant>
{
    public ProductVariantDbQuery(RestmeDb db)
        : base(db)
    {
    }

    public override string CustomSelectTableSource => "vw_ProductVariants";
}
