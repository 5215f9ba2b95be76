/*
 * Defines one price of a product variant in a price group for a measure unit and currency, valid
 * for an order quantity range. It also carries the currency's display text, its three-letter code
 * and its exchange rate to the base currency.
 */
namespace TorroZo.Common.Products;

public class TierPrice : BaseEntity
{
    public long ProductId { get; set; }
    public long ProductVariantId { get; set; }
    public long TierPriceGroupId { get; set; }
    public long MeasureUnitId { get; set; }
    public long CurrencyId { get; set; }
    public decimal UnitPrice { get; set; }
    public int MinimumOrderQuantity { get; set; }
    public int MaximumOrderQuantity { get; set; }
    public bool IsDefaultPrice { get; set; }
    public bool IsCostPrice { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public string CurrencyDisplay { get; set; }
    public string CurrencyThreeLetterCode { get; set; }
    public decimal CurrencyExchangeRateToBaseCurrency { get; set; }
    public string BaseCurrencyDisplay { get; set; }
}

public class TierPriceCollection : BaseEntityCollection<TierPrice>
{
}
