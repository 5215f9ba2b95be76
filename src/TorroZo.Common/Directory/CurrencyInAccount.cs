namespace TorroZo.Common.Directory;

// A currency enabled for an account (table Currencies_Accounts).
public class CurrencyInAccount : BaseEntity
{
    public long AccountId { get; set; }

    public long CurrencyId { get; set; }

    public bool IsBaseCurrency { get; set; }

    public decimal ExchangeRateToBaseCurrency { get; set; }

    public DateTime? LastUpdatedByAccountOnUtc { get; set; }
}
