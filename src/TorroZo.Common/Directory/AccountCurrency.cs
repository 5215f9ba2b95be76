namespace TorroZo.Common.Directory;

// A currency (Id is the currency's) as an account uses it.
public class AccountCurrency : BaseEntity
{
    public long AccountId { get; set; }

    public string Display { get; set; }

    public string ThreeLetterCode { get; set; }

    public bool IsBaseCurrency { get; set; }

    public decimal ExchangeRateToBaseCurrency { get; set; }

    // The display of the account's base currency.
    public string BaseCurrencyDisplay { get; set; }

    public DateTime? LastUpdatedByAccountOnUtc { get; set; }
}

public class AccountCurrencyCollection : BaseEntityCollection<AccountCurrency>
{
    // The collection is cached under the account's id.
    public static string GetAccountCurrencyIndexId(long accountId) => accountId.ToString();
}
