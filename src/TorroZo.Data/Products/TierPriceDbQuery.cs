/*
 * Tier price query whose selects read from the view vw_TierPrices instead of the entity's own
 * table.
 */
using TorroZo.Common.Products;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Products;

public class TierPriceDbQuery : RestmeDbQuery<TierPrice>
{
    public TierPriceDbQuery(RestmeDb db)
        : base(db)
    {
    }

    public override string CustomSelectTableSource => "vw_TierPrices";
}
