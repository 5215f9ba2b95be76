/*
 * Query class for AppClient entities, built on RestmeDbQuery over a given RestmeDb.
 */
#region Using

using TorroZo.Common.Users;
using TorroZo.Restme.Dapper;

#endregion

namespace TorroZo.Data.Users;

public class AppClientDbQuery : RestmeDbQuery<AppClient>, IRestmeDbQuery<IRestmeDbEntity>
{
    public AppClientDbQuery(RestmeDb dbCentre) : base(dbCentre)
    {
    }
}
