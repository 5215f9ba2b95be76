/*
 * Query class for ContactUserAssociation entities, built on RestmeDbQuery over a given RestmeDb,
 * with no added behaviour.
 */
#region Using

using TorroZo.Common.Users;
using TorroZo.Restme.Dapper;

#endregion

namespace TorroZo.Data.Users;

public class ContactUserAssociationDbQuery : RestmeDbQuery<ContactUserAssociation>, IRestmeDbQuery<IRestmeDbEntity>
{
    public ContactUserAssociationDbQuery(RestmeDb dbCentre) : base(dbCentre)
    {
    }
}
