/*
 * Defines an account's product with its codes, categories, units, prices, variants, pictures and
 * promoter links, plus the paged query that lists products. AssignVariantDetails overwrites the
 * product's price and stock fields with those of one variant, so the product shows that variant.
 * DefaultVariant returns the first variant flagged as default. It returns null when Variants is
 * null or no variant has the flag.
 */
using TorroZo.Common.Inventory;
using TorroZo.Common.Sales;

namespace TorroZo.Common.Products;

public class Product : BaseEntity
{
    public long AccountId { get; set; }
    public string Name { get; set; }
    public string Sku { get; set; }
    public string Barcode { get; set; }
    public long ProductCategoryId { get; set; }
    public long TaxCategoryId { get; set; }
    public long ShippingRateGroupId { get; set; }
    public long DefaultStockMeasureUnitId { get; set; }
    public long? DefaultUnitPriceTierPriceGroupId { get; set; }
    public long SortOrder { get; set; }
    public bool IsEndProduct { get; set; }
    public bool IsSpecificationTemplate { get; set; }
    public long SpecificationTemplateEntityId { get; set; }
    public bool IsPromoterProduct { get; set; }
    public bool IsPromoterCreatedProduct { get; set; }
    public decimal RecommendedSellingPrice { get; set; }
    public decimal BasePrice { get; set; }
    public bool StockControlEnabled { get; set; }
    public bool ForceOutOfStock { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public TierPrice CurrentUnitPrice { get; set; }
    public TierPrice PreviousUnitPrice { get; set; }
    public TierPriceCollection TierPrices { get; set; }
    public ProductMeasureUnit BaseMeasureUnit { get; set; }
    public ProductMeasureUnit StockMeasureUnit { get; set; }
    public ProductVariantCollection Variants { get; set; }
    public ProductVariant DefaultVariant => Variants?.FirstOrDefault(variant => variant.IsDefaultVariant);
    public ProductPictureCollection Pictures { get; set; }
    public ProductCategoryCollection ParentCategories { get; set; }
    public PromoterProductAssociationCollection PromoterProductAssociations { get; set; }

    // The product as seen through one of its variants: the variant's prices, pictures and stock setting.
    public void AssignVariantDetails(ProductVariant variant)
    {
        // A null variant throws NullReferenceException here, before any field has changed.
        TierPrices = variant.TierPrices;
        // The product's current price is taken from the variant's AssignedUnitPrice, not from its
        // CurrentUnitPrice.
        CurrentUnitPrice = variant.AssignedUnitPrice;
        PreviousUnitPrice = variant.PreviousUnitPrice;
        ForceOutOfStock = variant.ForceOutOfStock;
        // `?.` gives null when Pictures is null, and `null > 0` is false. So a variant with a null
        // or empty picture list leaves the product's own pictures in place.
        if (variant.Pictures?.Count > 0)
        {
            Pictures = variant.Pictures;
        }
    }
}

public class ProductCollection : BaseEntityCollection<Product>
{
}

public class ProductQuery
{
    public long QueryingAccountId { get; set; }
    public long[] ProductIds { get; set; }
    public string NameKeywords { get; set; }
    public long? ProductCategoryId { get; set; }
    public SalesChannelType SalesChannelType { get; set; }
    public long PriceGroupId { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public bool SkipCache { get; set; }
}
