namespace TorroZo.Common.Products;

// A tier price as it was before a change.
public class TierPriceHistory : BaseEntity
{
    public long TierPriceId { get; set; }
    public long? TierPriceGroupId { get; set; }
    public long MeasureUnitId { get; set; }
    public long CurrencyId { get; set; }
    public decimal UnitPrice { get; set; }
    public int MinimumOrderQuantity { get; set; }
    public int MaximumOrderQuantity { get; set; }
    public TierPriceChangeType PriceChangeType { get; set; }
    public DateTime LoggedOnUtc { get; set; }
}

public class TierPriceHistoryCollection : BaseEntityCollection<TierPriceHistory>
{
}

// A price changed by hand (UpdateTierPriceAsync's default) is the update that a product's previous price is read from.
public enum TierPriceChangeType
{
    Created = 1,
    Update = 2,
    Manual = Update
}
