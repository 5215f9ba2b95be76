using TorroZo.Common.Marketing;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Marketing;

/// <summary>
/// Target reads select from the view named below instead of the base table.
/// </summary>
public class TargetDbQuery : RestmeDbQuery<Target>
{
    public TargetDbQuery(RestmeDb dbCentre) : base(dbCentre)
    {
    }

    // The targets with the lead that each was converted to.
    public override string CustomSelectTableSource => "vw_Targets";
}
