/*
 * Adds to DbCentre the account query and a query for the OSiteProducts table.
 */
using TorroZo.Common.Sites;
using TorroZo.Data.Accounts;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data;

public partial class DbCentre
{
    public AccountDbQuery Accounts => new(this);
    public RestmeDbQuery<OSiteProduct> OSiteProducts => new(this, "OSiteProducts");
}
