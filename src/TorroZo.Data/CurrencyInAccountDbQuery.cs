using TorroZo.Common.Directory;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data;

/// <summary>
/// Writes go to Currencies_Accounts, while reads select from the vw_AccountCurrencies view.
/// </summary>
public class CurrencyInAccountDbQuery : RestmeDbQuery<CurrencyInAccount>
{
    public CurrencyInAccountDbQuery(RestmeDb dbCentre) : base(dbCentre, "Currencies_Accounts")
    {
    }

    // The account's currencies with their details (an AccountCurrency per row).
    public override string CustomSelectTableSource => "vw_AccountCurrencies";
}
