/*
 * A currency, and the fixed index id of the global currency list.
 */
namespace TorroZo.Common.Directory;

public class Currency : BaseEntity
{
}

public class CurrencyCollection : BaseEntityCollection<Currency>
{
    public static string GetTorroZoGlobalCurrenciesIndexId() => "global";
}
