/*
 * Defines a product variant with its own SKU, barcode, units, pictures, attribute values and
 * prices, plus the paged query for variants. It holds three unit prices: current, assigned and
 * previous. Product.AssignVariantDetails copies the assigned and previous prices, the tier prices,
 * ForceOutOfStock and the pictures onto the product.
 */
using TorroZo.Common.Inventory;

namespace TorroZo.Common.Products;

public class ProductVariant : BaseEntity
{
    public long ProductId { get; set; }
    public long AccountId { get; set; }
    public string Name { get; set; }
    public string VariantSku { get; set; }
    public string VariantBarcode { get; set; }
    public long SortOrder { get; set; }
    public bool IsDefaultVariant { get; set; }
    public bool ForceOutOfStock { get; set; }
    public long DefaultStockMeasureUnitId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public TierPrice CurrentUnitPrice { get; set; }
    public TierPrice AssignedUnitPrice { get; set; }
    public TierPrice PreviousUnitPrice { get; set; }
    public TierPriceCollection TierPrices { get; set; }
    public ProductMeasureUnit BaseMeasureUnit { get; set; }
    public ProductMeasureUnit StockMeasureUnit { get; set; }
    public ProductPictureCollection Pictures { get; set; }
    public ProductAttributeValueCollection AttributeValues { get; set; }
}

public class ProductVariantCollection : BaseEntityCollection<ProductVariant>
{
}

public class ProductVariantQuery
{
    public long AccountId { get; set; }
    public long ProductId { get; set; }
    public string NameKeywords { get; set; }
    public string BarcodeOrSku { get; set; }
    /// <summary>
    /// Nullable, unlike ProductQuery.PriceGroupId, so a query can leave out the price group.
    /// </summary>
    public long? PriceGroupId { get; set; }
    /// <summary>
    /// An array, so one query can match several entity statuses.
    /// </summary>
    public EntityStatus[] Statuses { get; set; }
    public string Sort { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public bool SkipCache { get; set; }
}
