/*
 * Query class for Contact entities, built on RestmeDbQuery over a given RestmeDb.
 */
#region Using

using TorroZo.Common.Users;
using TorroZo.Restme.Dapper;

#endregion

namespace TorroZo.Data.Users;

public class ContactDbQuery : RestmeDbQuery<Contact>, IRestmeDbQuery<IRestmeDbEntity>
{
    public ContactDbQuery(RestmeDb dbCentre) : base(dbCentre)
    {
    }
}
