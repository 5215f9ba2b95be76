/*
 * Queries MeasureUnitInProduct records through a RestmeDb, overriding the select source so rows
 * are read from the vw_ProductMeasureUnits view.
 */
using TorroZo.Common.Inventory;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Inventory;

public class MeasureUnitInProductDbQuery : RestmeDbQuery<MeasureUnitInProduct>
{
    public MeasureUnitInProductDbQuery(RestmeDb db)
        : base(db)
    {
    }

    public override string CustomSelectTableSource => "vw_ProductMeasureUnits";
}
