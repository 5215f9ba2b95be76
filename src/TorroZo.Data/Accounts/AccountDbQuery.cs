/*
 * Points account queries at the vw_Accounts view by overriding the base query's select table
 * source.
 */
using TorroZo.Common.Accounts;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Accounts
{
    public class AccountDbQuery : RestmeDbQuery<TorroZoAccount>
    {
        public AccountDbQuery(RestmeDb dbCentre) : base(dbCentre)
        {
        }

        public override string CustomSelectTableSource => "vw_Accounts";
    }
}
