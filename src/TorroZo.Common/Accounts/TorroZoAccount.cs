namespace TorroZo.Common.Accounts;

public class TorroZoAccount : BaseEntity
{
    public string Name { get; set; }
    public TorroZoAccountType AccountType { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public long DefaultSalesChannelId { get; set; }
    public long DefaultCurrencyId { get; set; }
    public string DefaultCurrencyDisplay { get; set; }
    public long DefaultCountryId { get; set; }
}

public class TorroZoAccountCollection : BaseEntityCollection<TorroZoAccount>
{
}

// Stored as a number; an account is created only with a type above 0.
public enum TorroZoAccountType
{
}
