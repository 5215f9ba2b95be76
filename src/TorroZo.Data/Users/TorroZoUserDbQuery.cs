/*
 * Query class for TorroZoUser whose selects use the vw_Users view as their table source.
 */
#region Using

using TorroZo.Common.Users;
using TorroZo.Restme.Dapper;

#endregion

namespace TorroZo.Data.Users;

public class TorroZoUserDbQuery : TorroZo.Restme.Dapper.RestmeDbQuery<TorroZo.Common.Users.TorroZoUser>, IRestmeDbQuery<IRestmeDbEntity>
{
    public TorroZoUserDbQuery(RestmeDb dbCentre) : base(dbCentre)
    {
    }

    public override string CustomSelectTableSource => "vw_Users";
}
